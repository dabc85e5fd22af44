using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace PointManVS.utils
{
    /// <summary>
    /// String, time and number helpers. Unix timestamps here are in seconds, millisecond times
    /// in milliseconds, both counted from 1970-01-01 UTC.
    /// </summary>
    public static class StrUtils
    {
        /// <summary>
        /// Start of Unix time
        /// </summary>
        private static readonly DateTime g_oEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Escapes a URL query or path component; null gives ""
        /// </summary>
        public static string encodeUrl(string szText)
        {
            if (szText == null)
            {
                return "";
            }

            return Uri.EscapeDataString(szText);
        }

        /// <summary>
        /// Seconds since 1970 UTC. A local or unspecified time is taken as local time.
        /// </summary>
        public static long ToUnixTimestamp(DateTime oDate)
        {
            return (long)(oDate.ToUniversalTime() - g_oEpoch).TotalSeconds;
        }

        /// <summary>
        /// Local time of a Unix timestamp in seconds; the inverse of ToUnixTimestamp
        /// </summary>
        public static DateTime ToDateTime(long nUnixTimestamp)
        {
            return g_oEpoch.AddSeconds(nUnixTimestamp).ToLocalTime();
        }

        /// <summary>
        /// Milliseconds since 1970 UTC
        /// </summary>
        public static long ToUTCTimeStamp(this DateTime oDate)
        {
            return (long)(oDate.ToUniversalTime() - g_oEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// Current time in milliseconds since 1970 UTC
        /// </summary>
        public static long getTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Current time in milliseconds since 1970 UTC
        /// </summary>
        public static long getTimeMillisLong()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The first nMaxLength characters; a shorter or null text is returned as is
        /// </summary>
        public static string Truncate(string szText, int nMaxLength)
        {
            if (szText == null || szText.Length <= nMaxLength)
            {
                return szText;
            }

            return szText.Substring(0, nMaxLength);
        }

        /// <summary>
        /// The items joined with szSeparator between them
        /// </summary>
        public static string join(List<string> aItems, string szSeparator)
        {
            return string.Join(szSeparator, aItems);
        }

        /// <summary>
        /// The parts of the text between the separators, empty parts included
        /// </summary>
        public static string[] split(string szText, char cSeparator)
        {
            return szText.Split(cSeparator);
        }

        /// <summary>
        /// "#RRGGBB" (opaque) or "#AARRGGBB" as packed ARGB, e.g. "#ff0000" gives 0xffff0000.
        /// Other text throws.
        /// </summary>
        public static uint parseColor(string szColor)
        {
            string szHex = szColor.StartsWith("#") ? szColor.Substring(1) : szColor;
            uint nColor = uint.Parse(szHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            if (szHex.Length == 6)
            {
                return 0xff000000 | nColor;
            }

            if (szHex.Length == 8)
            {
                return nColor;
            }

            throw new FormatException("Unknown color " + szColor);
        }

        /// <summary>
        /// Rounded to nDigits decimals, halves away from zero
        /// </summary>
        public static double round(double dValue, int nDigits)
        {
            return Math.Round(dValue, nDigits, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// First letter of each word in upper case, e.g. "samsung" gives "Samsung"
        /// </summary>
        public static string toTitleCase(string szText)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(szText);
        }

        /// <summary>
        /// End point of an address or host name. An address is used as it is, without a name
        /// lookup; of a name's addresses an IPv4 one is preferred.
        /// </summary>
        public static IPEndPoint getIPEndpointFromServerName(string szServer, int nPort)
        {
            IPAddress oAddress;

            if (IPAddress.TryParse(szServer, out oAddress))
            {
                return new IPEndPoint(oAddress, nPort);
            }

            IPAddress[] aAddresses = Dns.GetHostAddresses(szServer);
            oAddress = aAddresses[0];

            foreach (IPAddress oAddr in aAddresses)
            {
                if (oAddr.AddressFamily == AddressFamily.InterNetwork)
                {
                    oAddress = oAddr;
                    break;
                }
            }

            return new IPEndPoint(oAddress, nPort);
        }
    }
}
