/*
 * Extends SearchReportColumnBase with a default search rank, a default value and a flag that
 * requires a search. The constructors fill a subset of fields and leave the rest at their
 * defaults, and Dup copies the base part through Copy before adding its own three fields.
 */
using System;
using System.Collections.Generic;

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
    public class SearchReportColumn : SearchReportColumnBase
    {
        /// <summary>
        /// 0 keeps the column out of SearchReport.getDefaultSearchColumns. Positive values order it
        /// there, with lower values first.
        /// </summary>
        public int m_nDefaultSearch = 0;
        public String m_szDefaultValue = "";
        public bool m_bRequireSearch = false;

        public SearchReportColumn() : base()
        {
        }

        /// <summary>
        /// Leaves the name, type, subtype and picklist fields at their defaults.
        /// </summary>
        public SearchReportColumn(String szID, int nShow, int nDefaultSearch)
        {
            m_szColumnID = szID;
            m_nDisplay = nShow;
            m_nDefaultSearch = nDefaultSearch;
        }

        public SearchReportColumn(String szID, String szName, int nShow, int nType, int nSubType,
            ListHash<List<String>> oPickListHash)
        {
            m_szColumnID = szID;
            m_szName = szName;
            m_nDisplay = nShow;
            m_nType = nType;
            m_nSubType = nSubType;
            m_oPickListHash = oPickListHash;
        }

        /// <summary>
        /// Copy handles every base field, including duplicating the hashes, and only the three
        /// fields declared here are added afterward.
        /// </summary>
        public SearchReportColumn Dup()
        {
            SearchReportColumn o = new SearchReportColumn();
            o.Copy(this);
            o.m_nDefaultSearch = this.m_nDefaultSearch;
            o.m_szDefaultValue = this.m_szDefaultValue;
            o.m_bRequireSearch = this.m_bRequireSearch;
            return o;
        }

        public override String ToString()
        {
            return this.m_szName;
        }
    }
}
