using System;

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
    public class SearchReportSearchTerm
    {
        public String m_szColumn;
        public String m_szTerm;
        public String m_szOp;
        public SearchReportSearchTerm m_oLeftTerm;
        public SearchReportSearchTerm m_oRightTerm;

        /// <summary>
        /// Writes only the non-null fields and recurses into the left and right subterms, so a tree
        /// of terms becomes nested objects. Exceptions are logged, and the partial object is
        /// returned.
        /// </summary>
        public JSONObject toJSON(ListHash<String> oVarHash)
        {
            JSONObject json = new JSONObject();
            try
            {
                if (this.m_szColumn != null) json.Put("column", this.m_szColumn);
                if (this.m_szTerm != null)
                {
                    String szTerm = this.m_szTerm;
                    // When the term text is a key in oVarHash, that key's value is written in its
                    // place; otherwise the literal text is written. Column and operator values are
                    // never substituted.
                    if (oVarHash.containsKey(this.m_szTerm)) szTerm = oVarHash.get(this.m_szTerm);
                    json.Put("term", szTerm);
                }
                if (this.m_szOp != null) json.Put("op", this.m_szOp);
                // Both subterms receive the same variable hash, so substitution applies at every
                // depth of the tree.
                if (this.m_oLeftTerm != null) json.Put("left_term", this.m_oLeftTerm.toJSON(oVarHash));
                if (this.m_oRightTerm != null) json.Put("right_term", this.m_oRightTerm.toJSON(oVarHash));
            }
            catch (Exception e) { App.e("SearchReportSearchTerm.toJSON", e); }
            return json;
        }

        public SearchReportSearchTerm()
        {

        }
    }
}
