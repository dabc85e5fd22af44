using System;
using System.Collections;
using System.Collections.Generic;

namespace PointManVS.utils
{
    /// <summary>
    /// Ordered list of string-keyed values: looked up by key, or by position in the order the
    /// keys were first put. foreach gives the values in that order.
    /// </summary>
    public class ListHash<T> : IEnumerable<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ListHash()
        {
        }

        /// <summary>
        /// Adds the value at the end, or replaces it in place when the key is already there
        /// </summary>
        /// <param name="szKey"></param>
        /// <param name="oValue"></param>
        public void put(string szKey, T oValue)
        {
            if (m_oHash.ContainsKey(szKey))
            {
                m_aValues[m_aKeys.IndexOf(szKey)] = oValue;
            }
            else
            {
                m_aKeys.Add(szKey);
                m_aValues.Add(oValue);
            }

            m_oHash[szKey] = oValue;
        }

        /// <summary>
        /// Puts every key with the same value; a null key list adds nothing
        /// </summary>
        /// <param name="aKeys"></param>
        /// <param name="oValue"></param>
        public void putKeys(string[] aKeys, T oValue)
        {
            if (aKeys == null)
            {
                return;
            }

            foreach (string szKey in aKeys)
            {
                put(szKey, oValue);
            }
        }

        /// <summary>
        /// Value of the key; the default (null) when missing
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public T get(string szKey)
        {
            T oValue;

            if (szKey != null && m_oHash.TryGetValue(szKey, out oValue))
            {
                return oValue;
            }

            return default(T);
        }

        /// <summary>
        /// Value at the position
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public T get(int nIndex)
        {
            return m_aValues[nIndex];
        }

        /// <summary>
        /// Key at the position
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public string getKey(int nIndex)
        {
            return m_aKeys[nIndex];
        }

        /// <summary>
        /// Whether the key is there
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public bool containsKey(string szKey)
        {
            return szKey != null && m_oHash.ContainsKey(szKey);
        }

        /// <summary>
        /// Position of the key; -1 when missing
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        public int indexOf(string szKey)
        {
            return m_aKeys.IndexOf(szKey);
        }

        /// <summary>
        /// Removes the entry at the position; later entries move up one
        /// </summary>
        /// <param name="nIndex"></param>
        public void remove(int nIndex)
        {
            m_oHash.Remove(m_aKeys[nIndex]);
            m_aKeys.RemoveAt(nIndex);
            m_aValues.RemoveAt(nIndex);
        }

        /// <summary>
        /// Number of entries
        /// </summary>
        /// <returns></returns>
        public int size()
        {
            return m_aKeys.Count;
        }

        /// <summary>
        /// Removes every entry
        /// </summary>
        public void clear()
        {
            m_aKeys.Clear();
            m_aValues.Clear();
            m_oHash.Clear();
        }

        /// <summary>
        /// Copy of the list; the values themselves are shared
        /// </summary>
        /// <returns></returns>
        public ListHash<T> Dup()
        {
            ListHash<T> oDup = new ListHash<T>();

            oDup.m_aKeys.AddRange(m_aKeys);
            oDup.m_aValues.AddRange(m_aValues);
            foreach (KeyValuePair<string, T> oPair in m_oHash)
            {
                oDup.m_oHash[oPair.Key] = oPair.Value;
            }

            return oDup;
        }

        /// <summary>
        /// Values in order
        /// </summary>
        /// <returns></returns>
        public IEnumerator<T> GetEnumerator()
        {
            return m_aValues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Keys in order
        /// </summary>
        protected List<string>              m_aKeys     = new List<string>();

        /// <summary>
        /// Values in the order of m_aKeys
        /// </summary>
        protected List<T>                   m_aValues   = new List<T>();

        /// <summary>
        /// Values by key
        /// </summary>
        protected Dictionary<string, T>     m_oHash     = new Dictionary<string, T>();
    }
}
