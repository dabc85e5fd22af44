using System;
using System.Globalization;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    /// <summary>
    /// Turns NMEA 0183 sentences, one at a time, into LocationEx fixes for a NmeaLocationListener.
    /// GSA (dilution of precision), GST (error estimates) and RMC/ZDA (date) are kept as they come
    /// in; each GGA with a position ends the epoch and is delivered with them through onUpdateGPS.
    /// Every valid GGA sentence is also handed on raw through onGGA, for the NTRIP caster.
    /// Sentences with a missing or wrong checksum are dropped. Any talker (GP, GN, GL, GA, GB,
    /// BD) is accepted.
    /// </summary>
    public class NmeaReader
    {
        protected NmeaLocationListener m_oListener = null;

        protected double m_dPDOP = LocationEx.NO_VALUE_DOUBLE;
        protected double m_dHDOP = LocationEx.NO_VALUE_DOUBLE;
        protected double m_dVDOP = LocationEx.NO_VALUE_DOUBLE;
        protected double m_dAccuracy = LocationEx.NO_VALUE_DOUBLE;
        protected double m_dVertAccuracy = LocationEx.NO_VALUE_DOUBLE;
        /// <summary>
        /// UTC date of the last RMC or ZDA; DateTime.MinValue until one arrives, and then the
        /// device's UTC date is used.
        /// </summary>
        protected DateTime m_oDate = DateTime.MinValue;

        public NmeaReader()
        {
        }

        /// <summary>
        /// Sets the listener and forgets the values kept from an earlier receiver.
        /// </summary>
        public void Init(NmeaLocationListener oListener)
        {
            m_oListener = oListener;
            m_dPDOP = LocationEx.NO_VALUE_DOUBLE;
            m_dHDOP = LocationEx.NO_VALUE_DOUBLE;
            m_dVDOP = LocationEx.NO_VALUE_DOUBLE;
            m_dAccuracy = LocationEx.NO_VALUE_DOUBLE;
            m_dVertAccuracy = LocationEx.NO_VALUE_DOUBLE;
            m_oDate = DateTime.MinValue;
        }

        /// <summary>
        /// Parses one sentence, e.g. "$GPGGA,...*47". Leading and trailing white space is
        /// ignored; anything that is not a checked NMEA sentence is dropped.
        /// </summary>
        public void ParseNmeaMessage(string szNmea)
        {
            try
            {
                if (szNmea == null)
                    return;

                string szLine = szNmea.Trim();
                // A sentence starts with '$' and ends with '*' and two hex digits.
                int nStar = szLine.LastIndexOf('*');
                if (!szLine.StartsWith("$") || nStar < 0 || nStar + 3 != szLine.Length)
                    return;

                int nSum = 0;
                for (int i = 1; i < nStar; i++)
                    nSum ^= szLine[i];
                int nCheck;
                if (!int.TryParse(szLine.Substring(nStar + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nCheck) || nCheck != nSum)
                    return;

                string[] aFields = szLine.Substring(1, nStar - 1).Split(',');
                if (aFields[0].Length < 5)
                    return;

                string szType = aFields[0].Substring(aFields[0].Length - 3);
                if (szType == "GGA")
                    ParseGGA(szLine, aFields);
                else if (szType == "GSA")
                    ParseGSA(aFields);
                else if (szType == "GST")
                    ParseGST(aFields);
                else if (szType == "RMC")
                    ParseRMC(aFields);
                else if (szType == "ZDA")
                    ParseZDA(aFields);
            }
            catch (Exception e)
            {
                App.e("NmeaReader.ParseNmeaMessage", e);
            }
        }

        /// <summary>
        /// $--GGA,time,lat,N/S,lon,E/W,quality,satellites,hdop,alt,M,separation,M,diffAge,diffStation.
        /// The quality code is kept as the fix type (LocationEx.FIX_* use the same numbers). The
        /// altitude is above the geoid; with a separation given, the ellipsoidal height is their
        /// sum.
        /// </summary>
        protected void ParseGGA(string szLine, string[] aFields)
        {
            if (aFields.Length < 15)
                return;

            if (m_oListener != null)
                m_oListener.onGGA(szLine);

            int nQuality = getInt(aFields[6]);
            double dLat = getLatLon(aFields[2], aFields[3], 2);
            double dLon = getLatLon(aFields[4], aFields[5], 3);
            // Without a fix there is no position to report.
            if (nQuality <= 0 || dLat == LocationEx.NO_VALUE_DOUBLE || dLon == LocationEx.NO_VALUE_DOUBLE)
                return;

            LocationEx oLoc = new LocationEx("NMEA");
            oLoc.setGpsLatitude(dLat);
            oLoc.setGpsLongitude(dLon);
            oLoc.m_nFixType = nQuality;
            oLoc.m_nSatalites = getInt(aFields[7]);
            oLoc.m_dHDOP = getDouble(aFields[8]);
            if (oLoc.m_dHDOP == LocationEx.NO_VALUE_DOUBLE)
                oLoc.m_dHDOP = m_dHDOP;
            oLoc.m_dPDOP = m_dPDOP;
            oLoc.m_dVDOP = m_dVDOP;

            double dAlt = getDouble(aFields[9]);
            double dSeparation = getDouble(aFields[11]);
            if (dAlt != LocationEx.NO_VALUE_DOUBLE)
            {
                oLoc.setGpsAltitude(dAlt);
                if (dSeparation != LocationEx.NO_VALUE_DOUBLE)
                {
                    oLoc.setGpsElpsAltitude(dAlt + dSeparation);
                    oLoc.m_dGeoidalUndulation = dSeparation;
                }
            }

            oLoc.m_dDiffAge = getDouble(aFields[13]);
            if (aFields[14].Length > 0)
                oLoc.m_szDiffStationID = aFields[14];

            oLoc.m_dAccuracy = m_dAccuracy;
            oLoc.m_dVertAccuracy = m_dVertAccuracy;

            long nTime = getTime(aFields[1]);
            if (nTime != LocationEx.NO_VALUE_INT)
                oLoc.setTime(nTime);

            if (m_oListener != null)
                m_oListener.onUpdateGPS(oLoc);
        }

        /// <summary>
        /// $--GSA,mode,fix,sv1..sv12,pdop,hdop,vdop[,system]: the three DOPs follow the twelve
        /// satellite fields.
        /// </summary>
        protected void ParseGSA(string[] aFields)
        {
            if (aFields.Length < 18)
                return;

            m_dPDOP = getDouble(aFields[15]);
            m_dHDOP = getDouble(aFields[16]);
            m_dVDOP = getDouble(aFields[17]);
        }

        /// <summary>
        /// $--GST,time,rms,major,minor,orientation,latErr,lonErr,altErr: the horizontal accuracy
        /// is the root of the summed squares of the latitude and longitude errors (m).
        /// </summary>
        protected void ParseGST(string[] aFields)
        {
            if (aFields.Length < 9)
                return;

            double dLatErr = getDouble(aFields[6]);
            double dLonErr = getDouble(aFields[7]);
            if (dLatErr != LocationEx.NO_VALUE_DOUBLE && dLonErr != LocationEx.NO_VALUE_DOUBLE)
                m_dAccuracy = Math.Sqrt(dLatErr * dLatErr + dLonErr * dLonErr);
            else
                m_dAccuracy = LocationEx.NO_VALUE_DOUBLE;
            m_dVertAccuracy = getDouble(aFields[8]);
        }

        /// <summary>
        /// $--RMC,time,status,lat,N/S,lon,E/W,speed,course,ddmmyy,...: only the date is taken.
        /// </summary>
        protected void ParseRMC(string[] aFields)
        {
            if (aFields.Length < 10 || aFields[9].Length != 6)
                return;

            int nDay = int.Parse(aFields[9].Substring(0, 2), CultureInfo.InvariantCulture);
            int nMonth = int.Parse(aFields[9].Substring(2, 2), CultureInfo.InvariantCulture);
            int nYear = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(int.Parse(aFields[9].Substring(4, 2), CultureInfo.InvariantCulture));
            m_oDate = new DateTime(nYear, nMonth, nDay, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// $--ZDA,time,day,month,year,...
        /// </summary>
        protected void ParseZDA(string[] aFields)
        {
            if (aFields.Length < 5)
                return;

            int nDay = getInt(aFields[2]);
            int nMonth = getInt(aFields[3]);
            int nYear = getInt(aFields[4]);
            if (nDay <= 0 || nMonth <= 0 || nYear <= 0)
                return;
            m_oDate = new DateTime(nYear, nMonth, nDay, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// "ddmm.mmmm"/"dddmm.mmmm" with its hemisphere to signed decimal degrees; nDegDigits is 2
        /// for latitude and 3 for longitude.
        /// </summary>
        protected double getLatLon(string szValue, string szHemisphere, int nDegDigits)
        {
            if (szValue.Length <= nDegDigits)
                return LocationEx.NO_VALUE_DOUBLE;

            double dDeg = double.Parse(szValue.Substring(0, nDegDigits), CultureInfo.InvariantCulture);
            double dMin = double.Parse(szValue.Substring(nDegDigits), CultureInfo.InvariantCulture);
            double dValue = dDeg + dMin / 60.0;
            if (szHemisphere == "S" || szHemisphere == "W")
                dValue = -dValue;
            return dValue;
        }

        /// <summary>
        /// The UTC time of day "hhmmss.ss" on the last date received, as seconds since 1970
        /// (StrUtils.ToUnixTimestamp); NO_VALUE_INT when empty.
        /// </summary>
        protected long getTime(string szTime)
        {
            if (szTime.Length < 6)
                return LocationEx.NO_VALUE_INT;

            int nHour = int.Parse(szTime.Substring(0, 2), CultureInfo.InvariantCulture);
            int nMinute = int.Parse(szTime.Substring(2, 2), CultureInfo.InvariantCulture);
            double dSecond = double.Parse(szTime.Substring(4), CultureInfo.InvariantCulture);
            DateTime oDate = m_oDate != DateTime.MinValue ? m_oDate : DateTime.UtcNow.Date;
            DateTime oTime = new DateTime(oDate.Year, oDate.Month, oDate.Day, nHour, nMinute, 0, DateTimeKind.Utc).AddSeconds(dSecond);
            return StrUtils.ToUnixTimestamp(oTime);
        }

        protected double getDouble(string szValue)
        {
            double dValue;
            if (szValue.Length == 0 || !double.TryParse(szValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                return LocationEx.NO_VALUE_DOUBLE;
            return dValue;
        }

        protected int getInt(string szValue)
        {
            int nValue;
            if (szValue.Length == 0 || !int.TryParse(szValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out nValue))
                return LocationEx.NO_VALUE_INT;
            return nValue;
        }
    }
}
