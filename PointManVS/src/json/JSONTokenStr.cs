using System;
using System.Globalization;

namespace PointManVS.json
{
    ///  <summary>
    ///  JSON String class
    ///  </summary>
    public class JSONTokenStr : JSONToken
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="szToken"></param>
        public JSONTokenStr(string szToken) : base(szToken)
        {
        }

        /// <summary>
        /// String conversion
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return JSONTokener.unquote( m_szToken);
        }

        /// <summary>
        /// Cast to string
        /// </summary>
        /// <param name="o"></param>
        public static explicit operator string(JSONTokenStr o)
        {
            // The token still holds its quotes, so unquote strips them and resolves escapes.
            return JSONTokener.unquote(o.m_szToken);
        }

        /// <summary>
        /// Cast to double
        /// </summary>
        /// <param name="o"></param>
        public static explicit operator double(JSONTokenStr o)
        {
            // The numeric casts drop only the first and last characters (the quotes) and parse the
            // rest as is, without resolving escapes; double and float use the invariant culture.
            return Double.Parse(o.m_szToken.Substring(1, o.m_szToken.Length - 2), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cast to float
        /// </summary>
        /// <param name="o"></param>
        public static explicit operator float(JSONTokenStr o)
        {
            return float.Parse(o.m_szToken.Substring(1, o.m_szToken.Length - 2), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cast to int
        /// </summary>
        /// <param name="o"></param>
        public static explicit operator int(JSONTokenStr o)
        {
            return int.Parse(o.m_szToken.Substring(1, o.m_szToken.Length - 2));
        }

        /// <summary>
        /// Cast to long
        /// </summary>
        /// <param name="o"></param>
        public static explicit operator long(JSONTokenStr o)
        {
            return long.Parse(o.m_szToken.Substring(1, o.m_szToken.Length - 2));
        }

        /// <summary>
        /// Cast to bool
        /// </summary>
        /// <param name="o"></param>
        public static explicit operator bool(JSONTokenStr o)
        {
            // Only the exact text true counts as true, so any other content, including "True" or
            // "1", gives false.
            return "true".Equals(o.m_szToken.Substring(1, o.m_szToken.Length - 2));
        }
    }
}
