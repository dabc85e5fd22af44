using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PointManVS.json
{
    ///  <summary>
    ///  JSON Object: members keep the order in which they were added, so files are written in
    ///  the order they were read or built. Values are JSONTokenStr, JSONToken, JSONObject or
    ///  JSONArray from the tokenizer, or plain strings, numbers and bools from Put.
    ///  </summary>
    public class JSONObject : OrderedDictionary<string, object>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public JSONObject()
        {
        }

        /// <summary>
        /// Sets the member, replacing any value it had
        /// </summary>
        /// <param name="szKey"></param>
        /// <param name="oValue"></param>
        public void Put(string szKey, object oValue)
        {
            this[szKey] = oValue;
        }

        /// <summary>
        /// Member as a string; throws when missing. A JSON null gives null.
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public string GetString(string szKey)
        {
            return toValueString(getValue(szKey));
        }

        /// <summary>
        /// Member as a bool (true, false, "true" or "false"); throws when missing or not a bool
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public bool GetBoolean(string szKey)
        {
            return toBool(getValue(szKey), szKey);
        }

        /// <summary>
        /// Member as a long; throws when missing or not a number
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public long GetLong(string szKey)
        {
            return toLong(getValue(szKey));
        }

        /// <summary>
        /// Member as an array; throws when missing
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public JSONArray GetJSONArray(string szKey)
        {
            return (JSONArray)getValue(szKey);
        }

        /// <summary>
        /// Member as an object; throws when missing
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public JSONObject GetJSONObject(string szKey)
        {
            return (JSONObject)getValue(szKey);
        }

        /// <summary>
        /// Member as a string, or szDefault when it is missing or a JSON null
        /// </summary>
        /// <param name="szKey"></param>
        /// <param name="szDefault"></param>
        /// <returns></returns>
        public string OptString(string szKey, string szDefault)
        {
            object oValue;

            if (TryGetValue(szKey, out oValue) == false)
            {
                return szDefault;
            }

            string szValue = toValueString(oValue);
            return szValue != null ? szValue : szDefault;
        }

        /// <summary>
        /// Member as a bool, or bDefault when it is missing or not a bool
        /// </summary>
        /// <param name="szKey"></param>
        /// <param name="bDefault"></param>
        /// <returns></returns>
        public bool OptBoolean(string szKey, bool bDefault)
        {
            object oValue;
            bool bValue;

            if (TryGetValue(szKey, out oValue) && tryBool(oValue, out bValue))
            {
                return bValue;
            }
            return bDefault;
        }

        /// <summary>
        /// Member as an array, or aDefault when it is missing or not an array
        /// </summary>
        /// <param name="szKey"></param>
        /// <param name="aDefault"></param>
        /// <returns></returns>
        public JSONArray OptJSONArray(string szKey, JSONArray aDefault)
        {
            object oValue;

            if (TryGetValue(szKey, out oValue) && oValue is JSONArray)
            {
                return (JSONArray)oValue;
            }

            return aDefault;
        }

        /// <summary>
        /// Member names, in order, as an array of strings
        /// </summary>
        /// <returns></returns>
        public JSONArray Names()
        {
            JSONArray aNames = new JSONArray();

            foreach (string szKey in Keys)
            {
                aNames.Add(szKey);
            }

            return aNames;
        }

        /// <summary>
        /// JSON text of the object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder oBuilder = new StringBuilder();

            write(this, oBuilder);
            return oBuilder.ToString();
        }

        /// <summary>
        /// Member value; throws when missing
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        protected object getValue(string szKey)
        {
            object oValue;

            if (TryGetValue(szKey, out oValue) == false)
            {
                throw new JSONException("JSONObject[" + JSONTokener.quoteStr(szKey) + "] not found.");
            }

            return oValue;
        }

        /// <summary>
        /// Value as text: a quoted string token unquoted, a bare token as is, an object or array
        /// as JSON text, numbers in the invariant culture. Null and the bare token null give null.
        /// </summary>
        /// <param name="oValue"></param>
        /// <returns></returns>
        internal static string toValueString(object oValue)
        {
            if (oValue == null)
            {
                return null;
            }

            if (oValue is JSONTokenStr)
            {
                return oValue.ToString();
            }

            if (oValue is JSONToken)
            {
                string szToken = oValue.ToString();
                return "null".Equals(szToken) ? null : szToken;
            }

            if (oValue is bool)
            {
                return (bool)oValue ? "true" : "false";
            }

            if (oValue is double)
            {
                return ((double)oValue).ToString("R", CultureInfo.InvariantCulture);
            }

            if (oValue is float)
            {
                return ((float)oValue).ToString("R", CultureInfo.InvariantCulture);
            }

            if (oValue is IFormattable)
            {
                return ((IFormattable)oValue).ToString(null, CultureInfo.InvariantCulture);
            }

            return oValue.ToString();
        }

        /// <summary>
        /// Value as a double, parsed with the invariant culture
        /// </summary>
        /// <param name="oValue"></param>
        /// <returns></returns>
        internal static double toDouble(object oValue)
        {
            return double.Parse(toValueString(oValue), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Value as a long; a number with a fraction is truncated
        /// </summary>
        /// <param name="oValue"></param>
        /// <returns></returns>
        internal static long toLong(object oValue)
        {
            long nValue;

            if (long.TryParse(toValueString(oValue), NumberStyles.Integer, CultureInfo.InvariantCulture, out nValue))
            {
                return nValue;
            }

            return (long)toDouble(oValue);
        }

        /// <summary>
        /// Value as a bool; true, false and their strings in any case
        /// </summary>
        /// <param name="oValue"></param>
        /// <param name="szName"></param>
        /// <returns></returns>
        internal static bool toBool(object oValue, string szName)
        {
            bool bValue;

            if (tryBool(oValue, out bValue))
            {
                return bValue;
            }
            throw new JSONException("JSON value " + szName + " is not a Boolean.");
        }

        private static bool tryBool(object oValue, out bool bValue)
        {
            if (oValue is bool)
            {
                bValue = (bool)oValue;
                return true;
            }

            string szValue = toValueString(oValue);
            bValue = "true".Equals(szValue, StringComparison.OrdinalIgnoreCase);
            return bValue || "false".Equals(szValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes a value as JSON text
        /// </summary>
        /// <param name="oValue"></param>
        /// <param name="oBuilder"></param>
        internal static void write(object oValue, StringBuilder oBuilder)
        {
            if (oValue == null)
            {
                oBuilder.Append("null");
            }
            else if (oValue is JSONObject)
            {
                bool bFirst = true;

                oBuilder.Append('{');
                foreach (KeyValuePair<string, object> oPair in (JSONObject)oValue)
                {
                    if (bFirst == false)
                    {
                        oBuilder.Append(',');
                    }

                    JSONTokener.quote(oPair.Key, oBuilder);
                    oBuilder.Append(':');
                    write(oPair.Value, oBuilder);
                    bFirst = false;
                }
                oBuilder.Append('}');
            }
            else if (oValue is JSONArray)
            {
                JSONArray aValues = (JSONArray)oValue;

                oBuilder.Append('[');
                for (int i = 0; i < aValues.Count; i++)
                {
                    if (i > 0)
                    {
                        oBuilder.Append(',');
                    }

                    write(aValues[i], oBuilder);
                }
                oBuilder.Append(']');
            }
            else if (oValue is JSONTokenStr)
            {
                // A double-quoted token is already valid JSON text; a single-quoted one is
                // written again with double quotes.
                string szToken = ((JSONTokenStr)oValue).m_szToken;

                if (szToken.StartsWith("\""))
                {
                    oBuilder.Append(szToken);
                }
                else
                {
                    JSONTokener.quote(oValue.ToString(), oBuilder);
                }
            }
            else if (oValue is JSONToken)
            {
                oBuilder.Append(oValue.ToString());
            }
            else if (oValue is string)
            {
                JSONTokener.quote((string)oValue, oBuilder);
            }
            else if (oValue is bool || oValue is sbyte || oValue is byte || oValue is short || oValue is ushort
                || oValue is int || oValue is uint || oValue is long || oValue is ulong
                || oValue is float || oValue is double || oValue is decimal)
            {
                oBuilder.Append(toValueString(oValue));
            }
            else
            {
                JSONTokener.quote(oValue.ToString(), oBuilder);
            }
        }
    }
}
