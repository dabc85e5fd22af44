/*
 * Holds three string-keyed property lists, a source style id and a GeoStyle, with no behaviour
 * beyond their default initialisation.
 */
using System;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public class KmlStyle
    {
        public ListHash<String> m_oProps = new ListHash<String>();
        public ListHash<String> m_oDetails = new ListHash<String>();
        public ListHash<String> m_oPedigree = new ListHash<String>();
        public String m_szSrcStyleID = "";
        public GeoStyle m_oGeoStyle;

        public KmlStyle()
        {
        }
    }
}
