/*
 * Holds a geoid model's name, EPSG code, IDs and custom flag, and converts them to and from a
 * JSONObject, writing the flag as the string "true" or "false" and returning null after logging
 * any exception.
 */
using System;
using PointManVS.json;
using PointManVS.utils;

namespace PointManVS.model
{
    public class GeoidModel
    {
        public string  m_szGeoidName = "";
        public string  m_szEPSG      = "";
        public string  m_szGeoidID   = "";
        public string  m_szMapFileID = "";
        public string  m_szMapID     = "";
        /// <summary>
        /// Defaults to true for new instances, but fromJSON sets it only when the stored value is
        /// exactly "true".
        /// </summary>
        public bool    m_bIsCustom   = true;

        public JSONObject toJSON()
        {
            try
            {
                JSONObject o = new JSONObject();

                o.Add("geoidname", m_szGeoidName);
                o.Add("geoidid", m_szGeoidID);
                o.Add("epsg", m_szEPSG);
                o.Add("mapfileid", m_szMapFileID);
                o.Add("mapid", m_szMapID);
                o.Add("iscustom", m_bIsCustom ? "true" : "false");

                return o;
            }
            catch (Exception e) { App.e("GeoidModel.toJSON", e); }

            return null;
        }

        public static GeoidModel fromJSON(JSONObject o)
        {
            try
            {
                GeoidModel ret = new GeoidModel();

                ret.m_szGeoidName = JsonUtils.getString(o, "geoidname");
                ret.m_szGeoidID   = JsonUtils.getString(o, "geoidid");
                ret.m_szEPSG      = JsonUtils.getString(o, "epsg");
                ret.m_szMapFileID = JsonUtils.getString(o, "mapfileid");
                ret.m_szMapID     = JsonUtils.getString(o, "mapid");
                ret.m_bIsCustom   = "true".CompareTo(JsonUtils.getString(o, "iscustom")) == 0;

                return ret;
            }
            catch (Exception e) { App.e("GeoidModel.fromJSON", e); }

            return null;
        }
    }
}
