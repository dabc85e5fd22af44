/*
 * Holds a condition, a column and a value as three strings, all null until a caller assigns them.
 */
using System;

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
    public class SearchReportColumnSetRule
    {
        public String m_szIf;
        public String m_szColumn;
        public String m_szValue;

        public SearchReportColumnSetRule()
        {

        }
    }
}
