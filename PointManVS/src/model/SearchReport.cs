/*
 * Defines a search report: naming, map and submit targets, default sort and search, and column
 * hashes for display, insert, update, delete and other actions. Dup copies the scalars, shares the
 * m_oSearchView reference, and rebuilds each column hash with the same keys and a Dup of every
 * value. The can methods report whether a target string is non-empty or an action hash has
 * entries. getDefaultSearchColumns orders the column ids by their default search rank.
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
    public class SearchReport
    {
        public String m_szSearchReportID = "";
        public String m_szGroup = "";
        public String m_szName = "";
        public String m_szMapItLayer = "";
        public String m_szDefaultSort = "";
        public String m_szDefaultSearch = "";
        public bool m_bRunOnOpen;
        public bool m_bGeoReferenced;
        public bool m_bIsReportDD;
        public String m_szSystem = "";
        public String m_szComponent = "";
        public bool m_bIsCustom;
        public bool m_bTakeOffline = true;
        public int m_nDefaultPageSize = -1;

        //AWS
        public String m_szSubmitColumn = "";
        public SearchReportSearch m_oSearchView;

        /// <summary>
        /// Each hash is keyed by a column identifier and starts empty, so the size checks and Dup
        /// loops never see a null.
        /// </summary>
        public ListHash<SearchReportColumn> m_aColumns = new ListHash<SearchReportColumn>();  // AWS - ListHash
        public ListHash<SearchReportUpdateColumn> m_aInsert = new ListHash<SearchReportUpdateColumn>();  // AWS - ListHash
        public ListHash<SearchReportUpdateColumn> m_aUpdate = new ListHash<SearchReportUpdateColumn>();  // AWS - ListHash
        public ListHash<SearchReportUpdateColumn> m_aDelete = new ListHash<SearchReportUpdateColumn>();  // AWS - ListHash
        public ListHash<SearchReportUpdateColumn> m_aOther = new ListHash<SearchReportUpdateColumn>();  // AWS - ListHash

        public SearchReport()
        {
        }

        public SearchReport Dup()
        {
            SearchReport o = new SearchReport();
            o.m_szSearchReportID = this.m_szSearchReportID;
            o.m_szGroup = this.m_szGroup;
            o.m_szName = this.m_szName;
            o.m_szMapItLayer = this.m_szMapItLayer;
            o.m_szDefaultSort = this.m_szDefaultSort;
            o.m_szDefaultSearch = this.m_szDefaultSearch;
            o.m_bRunOnOpen = this.m_bRunOnOpen;
            o.m_bGeoReferenced = this.m_bGeoReferenced;
            o.m_bIsReportDD = this.m_bIsReportDD;
            o.m_szSystem = this.m_szSystem;
            o.m_szComponent = this.m_szComponent;
            o.m_bIsCustom = this.m_bIsCustom;
            o.m_bTakeOffline = this.m_bTakeOffline;
            o.m_nDefaultPageSize = this.m_nDefaultPageSize;

            //AWS
            o.m_oSearchView = this.m_oSearchView;

            // Walks each hash by index and puts the same key with a duplicated value, so the keys
            // and their order carry over to the copy.
            for (int i = 0; i < m_aColumns.size(); i++)
                o.m_aColumns.put(m_aColumns.getKey(i), m_aColumns.get(i).Dup());
            for (int i = 0; i < m_aInsert.size(); i++)
                o.m_aInsert.put(m_aInsert.getKey(i), m_aInsert.get(i).Dup());
            for (int i = 0; i < m_aUpdate.size(); i++)
                o.m_aUpdate.put(m_aUpdate.getKey(i), m_aUpdate.get(i).Dup());
            for (int i = 0; i < m_aDelete.size(); i++)
                o.m_aDelete.put(m_aDelete.getKey(i), m_aDelete.get(i).Dup());
            for (int i = 0; i < m_aOther.size(); i++)
                o.m_aOther.put(m_aOther.getKey(i), m_aOther.get(i).Dup());

            return o;
        }

        /// <summary>
        /// True when a map layer name is set. The field starts as "", so an unset report gives
        /// false.
        /// </summary>
        public bool canMapIt()
        {
            return this.m_szMapItLayer.Length > 0;
        }
        //AWS
        public bool canSubmitIt()
        {
            return this.m_szSubmitColumn.Length > 0;
        }

        /// <summary>
        /// Insert, update and delete are each offered only when the matching hash has at least one
        /// column.
        /// </summary>
        public bool canInsert()
        {
            return m_aInsert.size() > 0;
        }

        public bool canUpdate()
        {
            return m_aUpdate.size() > 0;
        }

        public bool canDelete()
        {
            return m_aDelete.size() > 0;
        }

        /// <summary>
        /// Collects the columns whose m_nDefaultSearch is above 0, sorts them by that rank in
        /// ascending order and returns their ids. For example, A with rank 2, B with rank 0 and C
        /// with rank 1 give [C, A].
        /// </summary>
        public List<String> getDefaultSearchColumns()
        {
            List<String> aList = new List<string>();

            List<SearchReportColumn> aDefaults = new List<SearchReportColumn>();
            for (int i = 0; i < m_aColumns.size(); i++)
            {
                SearchReportColumn col = m_aColumns.get(i);
                if (col.m_nDefaultSearch > 0)
                    aDefaults.Add(col);
            }
            // List.Sort is not stable, so columns that share a rank may come back in any order.
            aDefaults.Sort(delegate (SearchReportColumn p1, SearchReportColumn p2)
            {
                return p1.m_nDefaultSearch - p2.m_nDefaultSearch;
            });
            for (int i = 0; i < aDefaults.Count; i++)
            {
                aList.Add(aDefaults[i].m_szColumnID);
            }
            // With no ranked columns, the list holds m_szDefaultSearch alone, which may be "".
            if (aList.Count == 0) aList.Add(m_szDefaultSearch);
            return aList;
        }
    }
}
