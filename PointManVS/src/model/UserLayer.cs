/*
 * Describes a user layer's display and publishing settings and copies or converts them to and from
 * JSON. Dup makes a field by field copy, and fromJSON and toJSON map each field to a snake_case
 * key, writing booleans as "true" or "false" strings. Unlike the other models, these methods log
 * any exception through App.e and still return their object, holding whatever was set before the
 * failure.
 */
using System;
using PointManVS.json;
using PointManVS.utils;

namespace PointManVS.model
{
    public class UserLayer
    {
        public string m_szID = "";
        public string m_szLayerID = "";
        public string m_szLayerName = "";
        public bool m_bIsPublishedTE;
        public bool m_bIsPublishedPM;
        public string m_szBaseColor = "";
        public string m_szBorderColor = "";
        public string m_szGroup = "";
        public string m_szIcon = "";
        public string m_szTitleColumn = "";
        public bool m_bEditFeatureLocation;
        public bool m_bViewOnlyFeatures;

        /// <summary>
        /// Strings are shared by reference in the copy; since strings are immutable, changing one
        /// layer's field later does not touch the other.
        /// </summary>
        public UserLayer Dup()
        {
            UserLayer ret = new UserLayer();

            try
            {
                ret.m_szID = m_szID;
                ret.m_szLayerID = m_szLayerID;
                ret.m_szLayerName = m_szLayerName;
                ret.m_bIsPublishedTE = m_bIsPublishedTE;
                ret.m_bIsPublishedPM = m_bIsPublishedPM;
                ret.m_szBaseColor = m_szBaseColor;
                ret.m_szBorderColor = m_szBorderColor;
                ret.m_szGroup = m_szGroup;
                ret.m_szIcon = m_szIcon;
                ret.m_szTitleColumn = m_szTitleColumn;
                ret.m_bEditFeatureLocation = m_bEditFeatureLocation;
                ret.m_bViewOnlyFeatures = m_bViewOnlyFeatures;
            }
            catch (Exception e) { App.e("UserLayer.Dup", e); }

            return ret;
        }

        /// <summary>
        /// Key names differ from field names in places, e.g. m_bEditFeatureLocation is stored as
        /// "move_layer" and m_bViewOnlyFeatures as "is_view".
        /// </summary>
        public static UserLayer fromJSON(JSONObject oJson)
        {
            UserLayer ret = new UserLayer();
            try
            {
                ret.m_szID = JsonUtils.getString(oJson, "id");
                ret.m_szLayerID = JsonUtils.getString(oJson, "layer_id");
                ret.m_szLayerName = JsonUtils.getString(oJson, "layer_name");
                // Only the exact string "true" gives true; any other value gives false.
                ret.m_bIsPublishedTE = "true".CompareTo(JsonUtils.getString(oJson, "is_published_te")) == 0;
                ret.m_bIsPublishedPM = "true".CompareTo(JsonUtils.getString(oJson, "is_published_pm")) == 0;
                ret.m_szBaseColor = JsonUtils.getString(oJson, "base_color");
                ret.m_szBorderColor = JsonUtils.getString(oJson, "border_color");
                ret.m_szGroup = JsonUtils.getString(oJson, "group");
                ret.m_szIcon = JsonUtils.getString(oJson, "icon");
                ret.m_szTitleColumn = JsonUtils.getString(oJson, "title_col");
                ret.m_bEditFeatureLocation = "true".CompareTo(JsonUtils.getString(oJson, "move_layer")) == 0;
                ret.m_bViewOnlyFeatures = "true".CompareTo(JsonUtils.getString(oJson, "is_view")) == 0;
            }
            catch (Exception e) { App.e("UserLayer.fromJSON", e); }

            // The layer is returned even if reading stopped early, with the fields not yet read
            // left at their defaults.
            return ret;
        }

        /// <summary>
        /// A null layer throws on the first field access; that is caught and logged, and an empty
        /// object is returned.
        /// </summary>
        public static JSONObject toJSON(UserLayer oLayer)
        {
            JSONObject ret = new JSONObject();
            try
            {
                ret.Put("id", oLayer.m_szID);
                ret.Put("layer_id", oLayer.m_szLayerID);
                ret.Put("layer_name", oLayer.m_szLayerName);
                ret.Put("is_published_te", oLayer.m_bIsPublishedTE ? "true" : "false");
                ret.Put("is_published_pm", oLayer.m_bIsPublishedPM ? "true" : "false");
                ret.Put("base_color", oLayer.m_szBaseColor);
                ret.Put("border_color", oLayer.m_szBorderColor);
                ret.Put("group", oLayer.m_szGroup);
                ret.Put("icon", oLayer.m_szIcon);
                ret.Put("title_col", oLayer.m_szTitleColumn);
                ret.Put("move_layer", oLayer.m_bEditFeatureLocation ? "true" : "false");
                ret.Put("is_view", oLayer.m_bViewOnlyFeatures ? "true" : "false");
            }
            catch (Exception e) { App.e("UserLayer.toJSON", e); }

            return ret;
        }
    }
}
