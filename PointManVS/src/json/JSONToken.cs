using System;

namespace PointManVS.json
{
    ///  <summary>
    ///  JSON bare token (a number, true, false or null), kept as its raw text
    ///  </summary>
    public class JSONToken
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="szToken"></param>
        public JSONToken(string szToken)
        {
            m_szToken = szToken;
        }

        /// <summary>
        /// String conversion: the raw token text, e.g. 42, true or null
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return m_szToken;
        }

        /// <summary>
        /// Token text as read; a JSONTokenStr keeps both of its quotes
        /// </summary>
        protected internal String m_szToken;
    }
}
