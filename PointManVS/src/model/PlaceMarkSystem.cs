/*
 * Names a system by UUID and name and holds its components. The constructor always starts with an
 * empty component list for callers to fill. ProjectData.getComponent searches these lists by
 * system name and component name.
 */
using System;
using System.Collections.Generic;
using PointManVS.utils;
using PointManVS.json;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using PointManVS.db;




namespace PointManVS.model
{
    public class PlaceMarkSystem
    {
        public String m_szSystemUUID;
        public String m_szSystemName;
        public List<PlaceMarkComponent> m_aComponents;


        public PlaceMarkSystem(String szSystemUUID, String szSystemName)
        {
            m_szSystemUUID = szSystemUUID;
            m_szSystemName = szSystemName;
            m_aComponents = new List<PlaceMarkComponent>();
        }
    }

}
