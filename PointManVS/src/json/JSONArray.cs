using System;
using System.Collections.Generic;
using System.Text;

namespace PointManVS.json
{
    ///  <summary>
    ///  JSON Array: a list of values as JSONObject holds them. Length() and Count are the same.
    ///  </summary>
    public class JSONArray : List<object>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public JSONArray()
        {
        }

        /// <summary>
        /// Number of elements
        /// </summary>
        /// <returns></returns>
        public int Length()
        {
            return Count;
        }

        /// <summary>
        /// Appends a value
        /// </summary>
        /// <param name="oValue"></param>
        public void Put(object oValue)
        {
            Add(oValue);
        }

        /// <summary>
        /// Sets the element at nIndex; an index past the end pads the array with nulls
        /// </summary>
        /// <param name="nIndex"></param>
        /// <param name="oValue"></param>
        public void Put(int nIndex, JSONObject oValue)
        {
            while (Count <= nIndex)
            {
                Add(null);
            }

            this[nIndex] = oValue;
        }

        /// <summary>
        /// Removes the element at nIndex and returns it
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public object Remove(int nIndex)
        {
            object oValue = this[nIndex];

            RemoveAt(nIndex);
            return oValue;
        }

        /// <summary>
        /// Element as a string; a JSON null gives null
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public string GetString(int nIndex)
        {
            return JSONObject.toValueString(this[nIndex]);
        }

        /// <summary>
        /// Element as a string, or "" when the index is out of range or the value is a JSON null
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public string OptString(int nIndex)
        {
            if (nIndex < 0 || nIndex >= Count)
            {
                return "";
            }

            string szValue = JSONObject.toValueString(this[nIndex]);
            return szValue != null ? szValue : "";
        }

        /// <summary>
        /// Element as a double
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public double GetDouble(int nIndex)
        {
            return JSONObject.toDouble(this[nIndex]);
        }

        /// <summary>
        /// Element as an int
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public int GetInt(int nIndex)
        {
            return (int)JSONObject.toLong(this[nIndex]);
        }

        /// <summary>
        /// Element as a bool
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public bool GetBoolean(int nIndex)
        {
            return JSONObject.toBool(this[nIndex], "[" + nIndex.ToString() + "]");
        }

        /// <summary>
        /// Element as an array
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public JSONArray GetJSONArray(int nIndex)
        {
            return (JSONArray)this[nIndex];
        }

        /// <summary>
        /// Element as an object
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public JSONObject GetJSONObject(int nIndex)
        {
            return (JSONObject)this[nIndex];
        }

        /// <summary>
        /// JSON text of the array
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder oBuilder = new StringBuilder();

            JSONObject.write(this, oBuilder);
            return oBuilder.ToString();
        }
    }
}
