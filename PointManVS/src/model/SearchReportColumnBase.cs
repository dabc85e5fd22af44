/*
 * Holds one report column's metadata: the display, type and subtype codes, format, defaults,
 * picklist hashes and rules, plus helpers that format and parse values for that column. Date
 * handling resolves a pattern from m_szFormat or a per-type default and parses it with the en-US
 * culture. Number formatting feeds the format string into a composite format. The static helpers
 * also turn station integers into a plus-sign form and back, insert dashes into patrol numbers,
 * and snap a time to the nearest quarter hour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using PointManVS.db;
using PointManVS.json;
using PointManVS.utils;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;



namespace PointManVS.model
{
    public class SearchReportColumnBase
    {
        public const int DISPLAY_GONE = 0;
        public const int DISPLAY_HIDE = 1;
        public const int DISPLAY_SHOW = 2;
        public const int DISPLAY_SHOW_DESC = 3;
        public const int DISPLAY_READ_ONLY = 4;

        public const int TYPE_TEXT = 0;
        public const int TYPE_INT = 1;
        public const int TYPE_DOUBLE = 2;
        public const int TYPE_TIMESTAMP = 3;
        public const int TYPE_DATE = 4;
        public const int TYPE_TIME = 5;
        public const int TYPE_BOOLEAN = 6;

        public const int SUBTYPE_NONE = 0;
        public const int SUBTYPE_PICKLIST = 1;
        public const int SUBTYPE_PICKLIST_SEARCH = 2;
        public const int SUBTYPE_PHOTO = 3;
        public const int SUBTYPE_NOTE = 4;
        public const int SUBTYPE_PICKLIST_EDIT = 5;
        public const int SUBTYPE_TIME_15M = 6;
        public const int SUBTYPE_PHOTO_FID = 7;
        public const int SUBTYPE_STATION = 8;
        public const int SUBTYPE_POSINCREMENT = 9;
        public const int SUBTYPE_PATROL_NO = 10;
        public const int SUBTYPE_TAG = 11;

        public String m_szColumnID = "";
        public String m_szName = "";
        public int m_nType;
        public int m_nSubType;
        public int m_nDisplay;
        public String m_szFormat = "";
        public String m_szAddDefault = "";
        public String m_szPickListID = "";
        public int m_nDefaultPicklistPageSize = -1;

        public const String DEFAULT_MODIFY_COLUMN_ID = "Modify_Date";

        public ListHash<String> m_oAddListHash;
        public ListHash<List<String>> m_oPickListHash;
        public ListHash<String> m_oPickListSetHash;
        public ListHash<String> m_oPickListFilterHash;
        public ListHash<SearchReportColumn> m_aPickListColumns;
        public List<SearchReportColumnRule> m_aRules;

        /// <summary>
        /// Static defaults, shared by all columns, used when a date, time or timestamp column has
        /// an empty m_szFormat.
        /// </summary>
        protected static String m_oDateFormat = "M/d/yyyy";
        protected static String m_oTimeFormat = "H:mm:ss";
        protected static String m_oTimeStampFormat = "M/d/yyyy h:mm tt";
        /// <summary>
        /// A fixed culture makes parsing independent of the device's locale.
        /// </summary>
        protected static CultureInfo m_oEnUS = new CultureInfo("en-US");


        public SearchReportColumnBase()
        {

        }

        /// <summary>
        /// Copies scalars directly and builds the hashes from their Dup. A null hash stays null.
        /// </summary>
        public void Copy(SearchReportColumnBase o)
        {
            this.m_szColumnID = o.m_szColumnID;
            this.m_szName = o.m_szName;
            this.m_nType = o.m_nType;
            this.m_nSubType = o.m_nSubType;
            this.m_nDisplay = o.m_nDisplay;
            this.m_szFormat = o.m_szFormat;
            this.m_szAddDefault = o.m_szAddDefault;
            this.m_szPickListID = o.m_szPickListID;
            this.m_nDefaultPicklistPageSize = o.m_nDefaultPicklistPageSize;

            this.m_oAddListHash = o.m_oAddListHash == null ? null : o.m_oAddListHash.Dup();
            this.m_oPickListHash = o.m_oPickListHash == null ? null : o.m_oPickListHash.Dup();
            this.m_oPickListSetHash = o.m_oPickListSetHash == null ? null : o.m_oPickListSetHash.Dup();
            this.m_oPickListFilterHash = o.m_oPickListFilterHash == null ? null : o.m_oPickListFilterHash.Dup();
            this.m_aPickListColumns = o.m_aPickListColumns == null ? null : o.m_aPickListColumns.Dup();
            // The new rules list holds the same rule objects as the source, so editing a rule
            // affects both columns.
            this.m_aRules = o.m_aRules == null ? null : new List<SearchReportColumnRule>(o.m_aRules);
        }

        public override String ToString()
        {
            return this.m_szName;
        }

        public String getDateFormat()
        {
            return SearchReportColumnBase.getDateFormat(m_szFormat, m_nType);
        }
        /// <summary>
        /// A non-empty szFormat wins for the three date-like types, and an empty or null one falls
        /// back to the default pattern. For example, TYPE_DATE with "" gives "M/d/yyyy". Every
        /// other type gives null.
        /// </summary>
        public static String getDateFormat(String szFormat, int nType)
        {
            if (nType == PointManVS.model.SearchReportColumn.TYPE_DATE)
            {
                if (szFormat != null && szFormat.Length > 0)
                    return szFormat;
                else
                    return m_oDateFormat;
            }
            else if (nType == PointManVS.model.SearchReportColumn.TYPE_TIME)
            {
                if (szFormat != null && szFormat.Length > 0)
                    return szFormat;
                else
                    return m_oTimeFormat;
            }
            else if (nType == PointManVS.model.SearchReportColumn.TYPE_TIMESTAMP)
            {
                if (szFormat != null && szFormat.Length > 0)
                    return szFormat;
                else
                    return m_oTimeStampFormat;
            }
            return null;
        }

        /// <summary>
        /// The computed format is used for exact parsing with the en-US culture; without a format,
        /// parsing relies only on the en-US culture.
        /// </summary>
        public DateTime parseDate(String szDate)
        {
            String szFormat = this.getDateFormat();
            // ParseExact throws FormatException when the text does not fit the pattern. Non-date
            // types take the more lenient Parse.
            return szFormat != null ? DateTime.ParseExact(szDate, szFormat, m_oEnUS) : DateTime.Parse(szDate, m_oEnUS);
        }
        public static DateTime parseDate(String szDate, String szFormat, int nType)
        {
            szFormat = SearchReportColumnBase.getDateFormat(szFormat, nType);
            return szFormat != null ? DateTime.ParseExact(szDate, szFormat, m_oEnUS) : DateTime.Parse(szDate, m_oEnUS);
        }

        /// <summary>
        /// String.Format is called without a culture here, so the output follows the current
        /// culture while parsing uses en-US.
        /// </summary>
        public String formatDate(DateTime oDate)
        {
            String szFormat = this.getDateFormat();
            return String.Format("{0:" + szFormat + "}", oDate);
        }
        public static String formatDate(DateTime oDate, String szFormat, int nType)
        {
            szFormat = SearchReportColumnBase.getDateFormat(szFormat, nType);
            return String.Format("{0:" + szFormat + "}", oDate);
        }

        /// <summary>
        /// A non-empty format is placed into "{0:...}". For example, "0.00" with 3.14159 gives
        /// "3.14". Without a format, the value's default string is used.
        /// </summary>
        public String formatNumber(double d)
        {
            if (m_szFormat != null && m_szFormat.Length > 0)
                return String.Format("{0:" + m_szFormat + "}", d);
            return d + "";
        }
        public String formatNumber(float d)
        {
            if (m_szFormat != null && m_szFormat.Length > 0)
                return String.Format("{0:" + m_szFormat + "}", d);
            return d + "";
        }
        public String formatNumber(int n)
        {
            if (m_szFormat != null && m_szFormat.Length > 0)
                return String.Format("{0:" + m_szFormat + "}", n);
            return n + "";
        }
        public String formatNumber(long n)
        {
            if (m_szFormat != null && m_szFormat.Length > 0)
                return String.Format("{0:" + m_szFormat + "}", n);
            return n + "";
        }
        /// <summary>
        /// These static forms behave the same as the instance ones but take the format as an
        /// argument.
        /// </summary>
        public static String formatNumber(double d, String szFormat)
        {
            if (szFormat != null && szFormat.Length > 0)
                return String.Format("{0:" + szFormat + "}", d);
            return d + "";
        }
        public static String formatNumber(float d, String szFormat)
        {
            if (szFormat != null && szFormat.Length > 0)
                return String.Format("{0:" + szFormat + "}", d);
            return d + "";
        }
        public static String formatNumber(int n, String szFormat)
        {
            if (szFormat != null && szFormat.Length > 0)
                return String.Format("{0:" + szFormat + "}", n);
            return n + "";
        }
        public static String formatNumber(long n, String szFormat)
        {
            if (szFormat != null && szFormat.Length > 0)
                return String.Format("{0:" + szFormat + "}", n);
            return n + "";
        }

        /// <summary>
        /// Puts '+' before the last two digits, and values shorter than three characters get a "0+"
        /// prefix. For example, 1234 gives "12+34", 42 gives "0+42" and 5 gives "0+5".
        /// </summary>
        public static String formatStation(int n)
        {
            String sz = (n + "");
            int nLen = sz.Length;
            if (nLen < 3)
            {
                sz = "0+" + sz;
            }
            else
            {
                sz = sz.Substring(0, nLen - 2) + '+' + sz.Substring(nLen - 2);
            }
            return sz;
        }

        /// <summary>
        /// Reverses formatStation by dropping every '+' and parsing what is left. For example,
        /// "12+34" gives 1234 and "0+5" gives 5. A null, empty or non-numeric input gives 0.
        /// </summary>
        public static int parseStation(String sz)
        {
            if (sz == null || sz.Length == 0) return 0;
            sz = sz.Replace("+", "");
            if (sz.Length == 0) return 0;
            int nStation = 0;
            try
            {
                nStation = Int32.Parse(sz);
            }
            catch (Exception) { }
            return nStation;
        }


        /// <summary>
        /// Removes existing dashes, inserts one after the second character, then another after the
        /// fifth character of that result. For example, "1234567" becomes "12-34567" and then
        /// "12-34-567", and "123" becomes "12-3".
        /// </summary>
        public static String formatPatrolNo(String sz)
        {
            sz = sz.Replace("-", "");
            if (sz.Length > 2) sz = sz.Substring(0, 2) + '-' + sz.Substring(2);
            if (sz.Length > 5) sz = sz.Substring(0, 5) + '-' + sz.Substring(5);
            return sz;
        }

        public static void getDateTime15m(ref DateTime oDate)
        {
            Int64 lSec = oDate.ToUTCTimeStamp();
            // The timestamp is in milliseconds: it adds 500 ms, converts to whole minutes and
            // keeps the minute within the hour.
            Int64 lMin = ((lSec + 500) / 1000 / 60) % 60; // rounding seconds to minute
            Int64 lHr = lSec / 1000 / 3600;
            // Minutes 0 to 7 snap to :00, 8 to 22 to :15, 23 to 37 to :30, and 38 to 52 to :45.
            // For example, a time at 10:22:30 becomes 10:15.
            if (lMin < 8) lMin = 0;
            else if (lMin < 23) lMin = 15;
            else if (lMin < 38) lMin = 30;
            else if (lMin < 53) lMin = 45;
            else
            {
                // Minutes 53 to 59 roll over to :00 of the next hour. For example, 10:53 becomes
                // 11:00. Seconds are always dropped.
                lMin = 0;
                lHr += 1;
            }
            // The caller's date is replaced; ToDateTime takes seconds.
            oDate = StrUtils.ToDateTime((lHr * 1000 * 3600 + lMin * 1000 * 60) / 1000);
        }
    }
}
