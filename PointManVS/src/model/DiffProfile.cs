/*
 * Holds one correction source profile (name, NTRIP or DIP type, server, port, credentials, mount
 * point and chosen data streams) and converts it to and from a JSONObject. toJSON writes the type
 * as "ntrip" or "dip" and booleans as the strings "true" or "false", which fromJSON reads back.
 * Each stream is stored as an object whose "row" field keeps the source table line; fromJSON
 * rebuilds the stream from that line alone, so "mount" and "label" are only written. Both methods
 * log any exception through App.e and then return null.
 */
using System;
using System.Collections.Generic;
using PointManVS.json;
using PointManVS.utils;

namespace PointManVS.model
{
    public class DiffProfile
    {
        #region Constants

        public const int DIFF_TYPE_NTRIP = 0;

        public const int DIFF_TYPE_DIP = 1;

        #endregion Constants

        #region Members

        public string m_szName = "";

        public int m_nType;

        public string m_szServer = "";

        public int m_nPort;

        public string m_szUser = "";

        public string m_szPass = "";

        public bool m_bPassStored;

        public string m_szMount = "";

        public List<NtripDataStream> m_aDataStreams = new List<NtripDataStream>();

        #endregion Members

        #region Functions

        public JSONObject toJSON()
        {
            try
            {
                JSONObject o = new JSONObject();

                o.Add("name", m_szName);
                o.Add("type", m_nType == DIFF_TYPE_NTRIP ? "ntrip" : "dip");
                o.Add("server", m_szServer);
                o.Add("port", m_nPort);
                o.Add("user", m_szUser);
                o.Add("pass", m_szPass);
                o.Add("passstored", m_bPassStored ? "true" : "false");
                o.Add("mount", m_szMount);

                JSONArray oDiffStreams = new JSONArray();
                o.Add("streams", oDiffStreams);

                for (int i = 0; i < m_aDataStreams.Count; i++)
                {
                    NtripDataStream dataStream = m_aDataStreams[i];
                    JSONObject oRow = new JSONObject();
                    oRow.Add("mount", dataStream.MountPoint);
                    // The label joins mount point and format, e.g. mount "MNT1" with format "RTCM
                    // 3" gives "MNT1 (RTCM 3)".
                    oRow.Add("label", dataStream.MountPoint + " (" + dataStream.Format + ")");
                    oRow.Add("row", dataStream.ROW);
                    oDiffStreams.Add(oRow);
                }

                return o;
            }
            catch (Exception e) { App.e("DiffProfile.toJSON", e); }

            return null;
        }

        public static DiffProfile fromJSON(JSONObject o)
        {
            try
            {
                DiffProfile ret = new DiffProfile();

                ret.m_szName = JsonUtils.getString(o, "name");
                // Only an exact "ntrip" gives the NTRIP type; any other value gives DIP.
                ret.m_nType = "ntrip".CompareTo(JsonUtils.getString(o, "type")) == 0 ? DIFF_TYPE_NTRIP : DIFF_TYPE_DIP;
                ret.m_szServer = JsonUtils.getString(o, "server");
                ret.m_nPort = JsonUtils.getInt(o, "port");
                ret.m_szUser = JsonUtils.getString(o, "user");
                ret.m_szPass = JsonUtils.getString(o, "pass");
                // Only the exact string "true" sets the flag.
                ret.m_bPassStored = "true".CompareTo(JsonUtils.getString(o, "passstored")) == 0;
                ret.m_szMount = JsonUtils.getString(o, "mount");

                JSONArray diffStreams = JsonUtils.getArray(o, "streams");

                for (int i = 0; i < diffStreams.Count; i++)
                {
                    // Each stream is parsed again from its stored row, so all its fields come from
                    // that line.
                    NtripDataStream dataStream = NtripDataStream.FromString(JsonUtils.getString(diffStreams.GetJSONObject(i), "row"));
                    ret.m_aDataStreams.Add(dataStream);
                }
                return ret;
            }
            catch (Exception e) { App.e("DiffProfile.fromJSON", e); }

            return null;

        }

        #endregion Functions
    }
}
