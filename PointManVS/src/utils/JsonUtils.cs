using System;
using System.Globalization;
using System.IO;
using System.Text;
using PointManVS.json;
using PointManVS.model;

namespace PointManVS.utils
{
    /// <summary>
    /// Tolerant readers over JSONObject and JSONArray, and file helpers. A missing member, an
    /// index out of range, a JSON null or a null container gives "" for strings, null for
    /// objects and arrays, and the default for numbers.
    /// </summary>
    public static class JsonUtils
    {
        /// <summary>
        /// Member as a string; "" when missing
        /// </summary>
        public static string getString(JSONObject oObj, string szKey)
        {
            return toString(getValue(oObj, szKey));
        }

        /// <summary>
        /// Element as a string; "" when missing
        /// </summary>
        public static string getString(JSONArray aArray, int nIndex)
        {
            return toString(getValue(aArray, nIndex));
        }

        /// <summary>
        /// Member as an array; null when missing or not an array
        /// </summary>
        public static JSONArray getArray(JSONObject oObj, string szKey)
        {
            return getValue(oObj, szKey) as JSONArray;
        }

        /// <summary>
        /// Element as an array; null when missing or not an array
        /// </summary>
        public static JSONArray getArray(JSONArray aArray, int nIndex)
        {
            return getValue(aArray, nIndex) as JSONArray;
        }

        /// <summary>
        /// Member as an object; null when missing or not an object
        /// </summary>
        public static JSONObject getChild(JSONObject oObj, string szKey)
        {
            return getValue(oObj, szKey) as JSONObject;
        }

        /// <summary>
        /// Element as an object; null when missing or not an object
        /// </summary>
        public static JSONObject getChild(JSONArray aArray, int nIndex)
        {
            return getValue(aArray, nIndex) as JSONObject;
        }

        /// <summary>
        /// Member as an int; 0 when missing or not a number
        /// </summary>
        public static int getInt(JSONObject oObj, string szKey)
        {
            return getInt(oObj, szKey, 0);
        }

        /// <summary>
        /// Member as an int; nDefault when missing or not a number. A fraction is truncated.
        /// </summary>
        public static int getInt(JSONObject oObj, string szKey, int nDefault)
        {
            return (int)toDouble(getValue(oObj, szKey), nDefault);
        }

        /// <summary>
        /// Element as an int; 0 when missing or not a number
        /// </summary>
        public static int getInt(JSONArray aArray, int nIndex)
        {
            return (int)toDouble(getValue(aArray, nIndex), 0);
        }

        /// <summary>
        /// Member as a double; 0 when missing or not a number
        /// </summary>
        public static double getDouble(JSONObject oObj, string szKey)
        {
            return getDouble(oObj, szKey, 0.0);
        }

        /// <summary>
        /// Member as a double; dDefault when missing or not a number
        /// </summary>
        public static double getDouble(JSONObject oObj, string szKey, double dDefault)
        {
            return toDouble(getValue(oObj, szKey), dDefault);
        }

        /// <summary>
        /// Element as a double; 0 when missing or not a number
        /// </summary>
        public static double getDouble(JSONArray aArray, int nIndex)
        {
            return toDouble(getValue(aArray, nIndex), 0.0);
        }

        /// <summary>
        /// Parses a file holding one JSON object. Null when the file cannot be read or does not
        /// hold an object.
        /// </summary>
        public static JSONObject ParseFile(string szFile)
        {
            return ParseFile(szFile, null);
        }

        /// <summary>
        /// Parses a file holding one JSON object. When the request carries a raw result, the
        /// file's text is handed to it, as a server reply would be. Null when the file cannot be
        /// read or does not hold an object.
        /// </summary>
        public static JSONObject ParseFile(string szFile, AppDataRequest oDataRequest)
        {
            try
            {
                string szJSON = File.ReadAllText(szFile, Encoding.UTF8);

                if (oDataRequest != null && oDataRequest.m_oRawResult != null)
                {
                    oDataRequest.m_oRawResult.setData(szJSON);
                }

                return new JSONTokener(szJSON).NextValue() as JSONObject;
            }
            catch (Exception e)
            {
                App.e("JsonUtils.ParseFile", szFile + ": " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Parses a stream holding one JSON object; the stream is left open. A parse error
        /// throws. Null when the stream does not hold an object.
        /// </summary>
        public static JSONObject ParseStream(Stream oStream)
        {
            using (StreamReader oReader = new StreamReader(oStream, Encoding.UTF8, true, 4096, true))
            {
                return new JSONTokener(oReader.ReadToEnd()).NextValue() as JSONObject;
            }
        }

        /// <summary>
        /// Writes the object's JSON text to the file, replacing it. False on failure.
        /// </summary>
        public static bool WriteToFile(JSONObject oObj, string szFile)
        {
            try
            {
                File.WriteAllText(szFile, oObj.ToString());
                return true;
            }
            catch (Exception e)
            {
                App.e("JsonUtils.WriteToFile", e);
            }

            return false;
        }

        /// <summary>
        /// Member value, or null
        /// </summary>
        private static object getValue(JSONObject oObj, string szKey)
        {
            object oValue = null;

            if (oObj != null && szKey != null)
            {
                oObj.TryGetValue(szKey, out oValue);
            }

            return oValue;
        }

        /// <summary>
        /// Element value, or null
        /// </summary>
        private static object getValue(JSONArray aArray, int nIndex)
        {
            if (aArray == null || nIndex < 0 || nIndex >= aArray.Count)
            {
                return null;
            }

            return aArray[nIndex];
        }

        /// <summary>
        /// Value as text, "" for none
        /// </summary>
        private static string toString(object oValue)
        {
            string szValue = JSONObject.toValueString(oValue);
            return szValue != null ? szValue : "";
        }

        /// <summary>
        /// Value as a double, dDefault for none or for text that is not a number
        /// </summary>
        private static double toDouble(object oValue, double dDefault)
        {
            double dValue;

            string szValue = JSONObject.toValueString(oValue);
            if (szValue != null && double.TryParse(szValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                return dValue;
            }

            return dDefault;
        }
    }
}
