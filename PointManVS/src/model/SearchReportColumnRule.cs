/*
 * Holds one column rule as data only: an operator, two arguments, an error message and an optional
 * nested list of rules. The strings start as "" and the nested list starts as null.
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
    public class SearchReportColumnRule
    {
        public String m_szOp = "";
        public String m_szArg1 = "";
        public String m_szArg2 = "";
        public String m_szErrorMessage = "";
        public List<SearchReportColumnRule> m_aIfThen;

        public SearchReportColumnRule()
        {

        }
    }
}
