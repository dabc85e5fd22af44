/*
 * Holds a report's sort column, sort direction, group-by column and list of search terms, and
 * writes them as a JSON object. Null scalars are left out of the output, and the "terms" array is
 * written even when the list is empty.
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
    public class SearchReportSearch
    {
        public String m_szSort;
        public String m_szSortDir;
        public String m_szGroupBy;
        public List<SearchReportSearchTerm> m_aTerms = new List<SearchReportSearchTerm>();

        /// <summary>
        /// Each term receives the same oVarHash for its substitutions. Exceptions are logged, and
        /// whatever was built up to that point is returned.
        /// </summary>
        public JSONObject toJSON(ListHash<String> oVarHash)
        {
            JSONObject json = new JSONObject();
            try
            {
                if (this.m_szSort != null) json.Put("sort", this.m_szSort);
                if (this.m_szSortDir != null) json.Put("sort_dir", this.m_szSortDir);
                if (this.m_szGroupBy != null) json.Put("group_by", this.m_szGroupBy);

                JSONArray aTerms = new JSONArray();
                json.Put("terms", aTerms);
                for (int i = 0; i < this.m_aTerms.Count; i++)
                {
                    JSONObject jsonTerm = m_aTerms[i].toJSON(oVarHash);
                    aTerms.Put(jsonTerm);
                }
            }
            catch (Exception e) { App.e("SearchReportSearch.toJSON", e); }
            return json;
        }

        public SearchReportSearch()
        {

        }
    }
}
