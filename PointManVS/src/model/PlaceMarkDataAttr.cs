/*
 * Holds one type and value pair as two public strings that the constructor sets and callers may
 * change later.
 */
using System;

using PointManVS.json;
using PointManVS.utils;

namespace PointManVS.model
{
    public class PlaceMarkDataAttr
    {
        public String m_szType;
        public String m_szValue;



        public PlaceMarkDataAttr(String szType, String szValue)
        {
            m_szType = szType;
            m_szValue = szValue;
        }


    }
}
