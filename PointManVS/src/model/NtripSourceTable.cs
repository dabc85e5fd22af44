/*
 * Models an NTRIP caster source table as lists of data stream (STR), caster (CAS) and network
 * (NET) records, each built from one semicolon separated line by its static FromString. Fields are
 * read from index 1 on, since index 0 holds the record type. When a field fails to parse, the
 * error is logged through App.e and the partly filled struct is still returned, so later fields
 * keep their defaults. The caster parser also resolves its host name through DNS while parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

using Brimeto.Ssi.NtripClient.Describe;
using PointManVS.utils;

namespace PointManVS.model
{
    /*Here are the fields for the source table:
        -Data Stream Identifications (CAS, STR, NET) 
        -Host (for CAS) 
        -Port (for CAS 2101 by default) 
        -Mount Point (for STR) 
        -Identifier (for STR) 
        -Format (for STR) 
        -Format Details (for STR) 
        -Carrier Phase Information (for STR) 
        -Navigational System (for STR) 
        -Network (for STR) 
        -Country (for STR) 
        -Latitude (for STR) 
        -Longitude (for STR) 
        -NMEA required (0 == false, 1 == true - for STR) 
        -Solution (0 == single base, 1 == network - for STR) 
        -Generator (for STR) 
        -Compression (for STR) 
        -Authentication (for STR) 
        -Fee (0 - No Fee, 1 - Fee - for STR) 
        -Bit Rate (for STR) 
        -Miscellanous (for STR) 
        -Operator (for CAS) 
        -Miscellanous (for CAS) 
        -ROW source (The original source table line) 
        */
    public class NtripSourceTable
    {
        public List<NtripDataStream> m_aDataStreams = new List<NtripDataStream>();
        public List<NtripCaster>     m_aCasters     = new List<NtripCaster>();
        public List<NtripNetwork>    m_aNetworks    = new List<NtripNetwork>();
    }

    public struct NtripDataStream
    {
        public string           MountPoint;
        public string           Identifier;
        public string           Format;
        public string           FormatDetails;
        public int              Carrier;
        public string           NavSystem;
        public string           NetWork;
        public string           Country;
        public float            Latitude;
        public float            Longitude;
        public int              NMEA;
        public int              Solution;
        public string           Generator;
        public string           Compression;
        public ENtripAuthType   Authentication;
        public bool             Fee;
        public int              BitRate;
        public string           Miscellanous;

        public string           ROW;

        public static NtripDataStream FromString(string szLine)
        {
            NtripDataStream ret = new NtripDataStream();

            try
            {
                // ROW keeps the trimmed line, which lets a stream be stored and rebuilt later, as
                // DiffProfile does.
                ret.ROW = szLine.Trim();

                string[] aSplit = ret.ROW.Split(';');

                ret.MountPoint    = aSplit[1];
                ret.Identifier    = aSplit[2];
                ret.Format        = aSplit[3];
                ret.FormatDetails = aSplit[4];
                // The integer fields use the current culture, unlike the coordinates below.
                ret.Carrier       = int.Parse(aSplit[5]);
                ret.NavSystem     = aSplit[6];
                ret.NetWork       = aSplit[7];
                ret.Country       = aSplit[8];
                // The coordinates are parsed with the invariant culture, so "48.12" reads the same
                // in any locale.
                ret.Latitude      = float.Parse(aSplit[9], CultureInfo.InvariantCulture);
                ret.Longitude     = float.Parse(aSplit[10], CultureInfo.InvariantCulture);
                ret.NMEA          = int.Parse(aSplit[11]);
                ret.Solution      = int.Parse(aSplit[12]);
                ret.Generator     = aSplit[13];
                ret.Compression   = aSplit[14];

                // "B" maps to Basic, "D" to Digest and any other text to None.
                if (aSplit[15] == "B")
                {
                    ret.Authentication = ENtripAuthType.Basic;
                }
                else
                {
                    if (aSplit[15] == "D")
                    {
                        ret.Authentication = ENtripAuthType.Digest;
                    }
                    else
                    {
                        ret.Authentication = ENtripAuthType.None;
                    }
                }

                // The fee field is optional; only "Y" sets it.
                if (aSplit.Length > 16)
                {
                    ret.Fee = aSplit[16] == "Y";
                }
            }
            catch (Exception ex)
            {
                // On a short line the fields read before the failure stay filled; a line with ten
                // fields fills up to Latitude, and aSplit[10] throws, so Longitude onward keep
                // defaults.
                App.e("NtripDataStream.FromString", ex);
            }

            return ret;
        }
    }

    public struct NtripCaster
    {
        public IPEndPoint   Host;
        public string       Identifier;
        public string       Operator;
        public bool         NMEA;
        public string       Country;
        public double       Latitude;
        public double       Longitude;
        public string       FallbackHost;

        public static NtripCaster FromString(string szLine)
        {
            NtripCaster ret = new NtripCaster();

            try
            {
                string[] aSplit = szLine.Trim().Split(';');

                IPEndPoint ep = null;

                try
                {
                    // The host name in field 1 is resolved by DNS and its first address is used,
                    // with the port from field 2.
                    ep = new IPEndPoint(Dns.GetHostEntry(aSplit[1]).AddressList[0], Int32.Parse(aSplit[2]));
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // On a socket error the endpoint is built by
                    // StrUtils.getIPEndpointFromServerName from the same name and port.
                    ep = StrUtils.getIPEndpointFromServerName(aSplit[1], Int32.Parse(aSplit[2]));                    
                }

                ret.Host = ep;
                ret.Identifier = aSplit[3];
                ret.Operator = aSplit[4];
                // Only "1" means NMEA is required.
                ret.NMEA = aSplit[5] == "1";
                ret.Country = aSplit[6];
                // Coordinates go through ParseDouble, so a bad value becomes 0.0 rather than
                // ending the record.
                ret.Latitude = ParseDouble(aSplit[7]);
                ret.Longitude = ParseDouble(aSplit[8]);

                // The fallback host is optional, in field 9.
                if (aSplit.Length > 9)
                {
                    ret.FallbackHost = aSplit[9];
                }
            }
            catch (Exception ex)
            {
                App.e("NtripCaster.FromString", ex);
            }

            return ret;
        }

        /// <summary>
        /// Parses with the current culture and returns 0.0 on any failure.
        /// </summary>
        private static double ParseDouble(string sz)
        {
            try { return Double.Parse(sz); } catch { }
            return 0.0;
        }
    }

    public struct NtripNetwork
    {
        public string           Identifier;
        public string           Operator;
        public ENtripAuthType   Authentication;
        public bool             Fee;
        public Uri              WebAddress;
        public Uri              WebStream;
        public Uri              WebRegistration;

        public static NtripNetwork FromString(string szLine)
        {
            NtripNetwork ret = new NtripNetwork();

            try
            {
                string[] aSplit = szLine.Trim().Split(';');

                ret.Identifier = aSplit[1];
                ret.Operator = aSplit[2];

                if (aSplit[3] == "B")
                {
                    ret.Authentication = ENtripAuthType.Basic;
                }
                else
                {
                    if (aSplit[3] == "D")
                    {
                        ret.Authentication = ENtripAuthType.Digest;
                    }
                    else
                    {
                        ret.Authentication = ENtripAuthType.None;
                    }
                }

                // Only "Y" sets the fee flag.
                ret.Fee = aSplit[4] == "Y";

                // Each URI is parsed in its own try, so a missing or invalid one stays null
                // without affecting the others.
                try
                {
                    ret.WebAddress = new Uri(aSplit[5]);
                }
                catch { }

                try
                {
                    ret.WebStream = new Uri(aSplit[6]);
                }
                catch { }

                try
                {
                    ret.WebRegistration = new Uri(aSplit[7]);
                }
                catch { }

            }
            catch (Exception ex)
            {
                App.e("NtripNetwork.FromString", ex);
            }

            return ret;
        }
    }
}
