using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PointManVS.utils
{
    #region HttpUtility

    /// <summary> HttpUtility is a stand-alone class for encoding and decoding HTML/URL strings that can be reused outside ASP.NET.</summary>
    /// <remarks> HttpUtility is simply code from HttpUtility.cs (see ASP.NET source download) modified to compile stand-alone(ie: without HttpContext & HttpStream)</remarks>
    public sealed class HttpUtility
    {
        #region Ctor

        /// <summary>Initializes a new instance of <see cref="HttpUtility" /> class.</summary>
        public HttpUtility()
        {
        }

        #endregion Ctor

        #region Methods

        /// <summary>Retrieves a built in type-safe string of Querystring variables.</summary>
        /// <param name="query">Query string</param>
        /// <returns><see cref="Dictionary<string, string>"/></returns>
        public static Dictionary<string, string> ParseQueryString(string query)
        {
            return ParseQueryString(query, Encoding.UTF8);
        }

        /// <summary>Retrieves a built in type-safe string of Querystring variables.</summary>
        /// <param name="query">Query string</param>
        /// <param name="encoding"><see cref="Encoding"/> to apply.</param>
        /// <returns><see cref="Dictionary<string, string>"/></returns>
        public static Dictionary<string, string> ParseQueryString(string query, Encoding encoding)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            // "" and "?" give an empty collection. A leading '?' is dropped before parsing.
            if (query.Length == 0 || (query.Length == 1 && query[0] == '?'))
                return new HttpQSCollection();
            if (query[0] == '?')
                query = query.Substring(1);

            HttpQSCollection result = new HttpQSCollection();
            ParseQueryString(query, encoding, result);
            return result;
        }

        #endregion Methods

        #region Utility Methods

        internal static void ParseQueryString(string query, Encoding encoding, Dictionary<string, string> result)
        {
            if (query.Length == 0)
                return;

            // HTML entities are decoded first, so "&amp;" separates pairs just like '&'.
            string decoded = System.Net.WebUtility.HtmlDecode(query);
            int decodedLength = decoded.Length;
            int namePos = 0;
            bool first = true;

            while (namePos <= decodedLength)
            {
                int valuePos = -1, valueEnd = -1;
                for (int q = namePos; q < decodedLength; q++)
                {
                    // Only the first '=' ends the name. "a=1=2&b=3" gives a → "1=2" and b → "3".
                    if (valuePos == -1 && decoded[q] == '=')
                    {
                        valuePos = q + 1;
                    }
                    else if (decoded[q] == '&')
                    {
                        valueEnd = q;
                        break;
                    }
                }

                if (first)
                {
                    first = false;
                    if (decoded[namePos] == '?')
                        namePos++;
                }

                string name;
                // A segment without '=' gets a null name and its whole text as the value.
                // Such segments are skipped, since Dictionary.Add rejects a null key.
                if (valuePos == -1)
                {
                    name = null;
                    valuePos = namePos;
                }
                else
                {
                    name = System.Net.WebUtility.UrlDecode(decoded.Substring(namePos, valuePos - namePos - 1));
                }
                if (valueEnd < 0)
                {
                    namePos = -1;
                    valueEnd = decoded.Length;
                }
                else
                {
                    namePos = valueEnd + 1;
                }
                string value = System.Net.WebUtility.UrlDecode(decoded.Substring(valuePos, valueEnd - valuePos));

                // A repeated name keeps all its values, joined by commas in their order.
                if (name != null)
                    result[name] = result.ContainsKey(name) ? result[name] + "," + value : value;
                if (namePos == -1)
                    break;
            }
        }

        #endregion Utility Methods

        #region HttpQSCollection Class

        private sealed class HttpQSCollection : Dictionary<string, string>
        {
            #region ToString

            /// <summary>Builds a query string representation of the add-and-edited variables in the <see cref="HttpQSCollection"/> object and their values.</summary>
            /// <returns>The query string representation of the add-and-edited variables in the <see cref="HttpQSCollection"/> object and their values.</returns>
            public override string ToString()
            {
                if (this.Count == 0)
                    return "";

                StringBuilder result = new StringBuilder();
                // Keys and values are written as stored, without URL encoding, in dictionary
                // enumeration order. The final '&' is trimmed.
                foreach (string key in this.Keys)
                    result.AppendFormat("{0}={1}&", key, this[key]);
                if (result.Length > 0)
                    result.Length--;
                return result.ToString();
            }

            #endregion ToString

        }

        #endregion HttpQSCollection Class
    }

    #endregion HttpUtility
}
