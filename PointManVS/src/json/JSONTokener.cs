/*
 * Reads JSON text into JSONObject, JSONArray, JSONTokenStr and JSONToken values by recursive
 * descent, and offers static helpers that unquote and quote string literals. NextValue skips
 * leading whitespace and picks a reader from the first character; nextObject and nextArray call
 * the same readers again for nested values. All readers share the cursor m_nAt and leave it on the
 * last character they consumed (closing quote, brace, bracket or last token character), so the
 * caller's own loop increment steps past it. String values keep their quotes inside JSONTokenStr
 * and are unquoted only when converted, while object names are unquoted at once.
 */
using System;
using System.Globalization;
using System.Text;

namespace PointManVS.json
{
    ///  <summary>
    ///  JSON Tokenizer
    ///  </summary>
    public class JSONTokener
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="szJSON"></param>
        public JSONTokener(string szJSON)
        {
            m_szJSON = szJSON;
            m_nAt    = 0;
            // A null text gets length 0, so NextValue then returns null at once instead of
            // indexing into it.
            m_nLen   = szJSON == null ? 0 : szJSON.Length;

            // A leading byte order mark U+FEFF is skipped so the first read starts on real
            // content.
            if (m_nLen > 0 && m_szJSON[0] == '\ufeff')
            {
                m_nAt++;
            }
        }

        /// <summary>
        /// Next token
        /// </summary>
        /// <returns></returns>
        public Object NextValue()
        {
            // Every character up to and including the space, controls among them, is passed over;
            // if only such characters remain the loop runs out and null is returned.
            while (m_nAt < m_nLen)
            {
                char c = m_szJSON[m_nAt];

                if (c > ' ')
                {
                    switch (c)
                    {
                        case '{':
                            return nextObject();
                        case '[':
                            return nextArray();
                        case '\'':
                        case '"':
                            return nextString();
                        default:
                            // Anything that is not a brace, bracket or quote, such as a number,
                            // true, false or null, is read as a bare token.
                            return nextToken();
                    }
                }

                m_nAt++;
            }

            return null;
        }

        /// <summary>
        /// Next string
        /// </summary>
        /// <returns></returns>
        protected JSONTokenStr nextString()
        {
            // The opening character, a single or a double quote, is the one that must close the
            // string, so 'it"s' is one literal.
            char q  = m_szJSON[m_nAt];
            // pc starts as the quote itself, which is not a backslash, so the first character
            // after the quote is never seen as escaped.
            char pc = q;
            int  nb = m_nAt;

            m_nAt++;

            for (; m_nAt < m_nLen; m_nAt++)
            {
                char c = m_szJSON[m_nAt];

                // A quote counts as escaped when the character before it is an unescaped
                // backslash, so a string ending in an escaped backslash, such as "a\\", is seen
                // as closed here.
                if (c == q && pc != '\\')
                {
                    // The returned text includes both quote characters, and m_nAt is left on the
                    // closing quote.
                    return new JSONTokenStr(m_szJSON.Substring(nb, m_nAt + 1 - nb));
                }

                // After a backslash pc is cleared to '\0', so an escaped character cannot escape
                // the next one; in \" the quote follows a backslash and is skipped, then pc is
                // cleared.
                pc = (pc == '\\') ? '\0' : c;
            }

            // Reaching the end of the text without the closing quote throws, giving the offset of
            // the opening quote.
            throw new JSONException("Unterminated string at " + nb.ToString());
        }

        /// <summary>
        /// Next name
        /// </summary>
        /// <returns></returns>
        protected string nextName()
        {
            // Scans exactly as nextString does, but returns the unquoted text, since an object key
            // is used as a plain string.
            char q  = m_szJSON[m_nAt];
            char pc = q;
            int  nb = m_nAt;

            m_nAt++;

            for (; m_nAt < m_nLen; m_nAt++)
            {
                char c = m_szJSON[m_nAt];

                if (c == q && pc != '\\')
                {
                    return unquote(m_szJSON.Substring(nb, m_nAt + 1 - nb));
                }

                pc = (pc == '\\') ? '\0' : c;
            }

            throw new JSONException("Unterminated name at " + nb.ToString());
        }

        /// <summary>
        /// Next Token
        /// </summary>
        /// <returns></returns>
        protected JSONToken nextToken()
        {
            // A bare token runs from the current character up to the first delimiter or the end of
            // the text.
            int nb = m_nAt;

            for (; m_nAt < m_nLen; m_nAt++)
            {
                char c = m_szJSON[m_nAt];

                // Delimiters are whitespace and controls plus the characters , : ] } / \ " [ { ; =
                // #.
                if (c <= ' ' || ",:]}/\\\"[{;=#".IndexOf(c) >= 0)
                {
                    int x = m_nAt - nb;

                    if (x < 1)
                    {
                        // An empty token is reported as an error rather than returned.
                        throw new JSONException("Missing token at " + nb.ToString());
                    }

                    // Stepping back one leaves the cursor on the token's last character; the
                    // caller's loop increment then lands on the delimiter and handles it, so in
                    // {"a":12} the '}' after 12 closes the object.
                    m_nAt--;

                    return new JSONToken(m_szJSON.Substring(nb, x));
                }
            }

            {
                int x = m_nAt - nb;

                if (x < 1)
                {
                    new JSONException("Missing token at " + nb.ToString());
                }

                // Here the token ran to the end of the text, so the cursor is left on the last
                // character and the caller's next increment ends its loop.
                m_nAt--;

                return new JSONToken(m_szJSON.Substring(nb, x));
            }
        }

        /// <summary>
        /// Next Object
        /// </summary>
        /// <returns></returns>
        protected JSONObject nextObject()
        {
            // nb keeps the offset of the opening brace for error messages, which also show the
            // text read from there so far.
            int        nb  = m_nAt;
            // bNm is true while a name is expected and false once a name has been read and its
            // value is awaited.
            bool       bNm = true;
            string     szNm = "";
            JSONObject o    = new JSONObject();

            // Skips the opening brace before the loop.
            m_nAt++;
            for (; m_nAt < m_nLen; m_nAt++)
            {
                char c = m_szJSON[m_nAt];

                if (c <= ' ')
                {
                    continue;
                }

                switch (c) 
                {
                    // A closing brace ends the object with the cursor left on it.
                    case '}':
                        return o;
                    case '\'':
                    case '"':
                        // A quoted string is taken as the name when a name is expected, otherwise
                        // as the value for the last name.
                        if (bNm)
                        {
                            szNm = nextName();
                            bNm = false;
                        }
                        else
                        {
                            JSONTokenStr n = nextString();
                            o.Add(szNm, n);
                            bNm = true;
                        }
                        break;
                    case '{':
                        // A nested object is accepted only as a value; in name position it throws.
                        if (!bNm)
                        {
                            JSONObject obj = nextObject();
                            o.Add(szNm, obj);
                            bNm = true;
                        }
                        else
                        {
                            throw new JSONException("Invalid object at " + nb.ToString() + " >" + m_szJSON.Substring(nb, m_nAt - nb));
                        }
                        break;
                    case '[':
                        if (!bNm)
                        {
                            JSONArray a = nextArray();
                            o.Add(szNm, a);

                            bNm = true;
                        }
                        else
                        {
                            throw new JSONException("Invalid array at " + nb.ToString() + " >" + m_szJSON.Substring(nb, m_nAt - nb));
                        }
                        break;
                    // A colon is accepted only after a name and changes no state, so it is simply
                    // passed over.
                    case ':':
                        if (!bNm)
                        {
                            continue;
                        }
                        else
                        {
                            throw new JSONException("Invalid colon at " + nb.ToString() + " >" + m_szJSON.Substring(nb, m_nAt - nb));
                        }
                    // A comma is accepted only where a name is expected, that is after a complete
                    // pair or right after the opening brace, and is passed over.
                    case ',':
                        if (bNm)
                        {
                            continue;
                        }
                        else
                        {
                            throw new JSONException("Invalid comma at " + nb.ToString() + " >" + m_szJSON.Substring(nb, m_nAt - nb));
                        }
                    // Bare tokens are read as values; in name position such characters are passed
                    // over without effect.
                    default:
                        if (!bNm)
                        {
                            JSONToken o1 = nextToken();
                            o.Add(szNm, o1);

                            bNm = true;
                        }

                        break;
                }
            }

            throw new JSONException("Unterminated object at " + nb.ToString() + " >" + m_szJSON.Substring(nb, m_nAt - nb));
        }

        /// <summary>
        /// Next Array
        /// </summary>
        /// <returns></returns>
        protected JSONArray nextArray()
        {
            // a keeps the offset of the opening bracket for the error message.
            int a = m_nAt;

            m_nAt++;

            JSONArray o = new JSONArray();
            for (; m_nAt < m_nLen; m_nAt++)
            {
                char c = m_szJSON[m_nAt];

                if (c <= ' ')
                {
                    continue;
                }

                switch (c)
                {
                    // Commas are simply skipped, so elements are separated only by the readers'
                    // own stop points; [1,,2] gives two elements.
                    case ',':
                        continue;
                    case ']':
                        return o;
                    case '\'':
                    case '"':
                        JSONTokenStr n = nextString();
                        o.Add(n);
                        break;
                    case '{':
                        JSONObject oj = nextObject();
                        o.Add(oj);
                        break;
                    case '[':
                        JSONArray ja = nextArray();
                        o.Add(ja);
                        break;
                    default:
                        // Bare values such as numbers or true are read as JSONToken items.
                        JSONToken on = nextToken();
                        o.Add(on);
                        break;
                }
            }

            throw new JSONException("Unterminated array at " + a.ToString());
        }

        /// <summary>
        /// Unquote
        /// </summary>
        /// <param name="szToken"></param>
        /// <returns></returns>
        public static String unquote(string szToken)
        {
            // n is the index of the closing quote, so the loop covers only the characters between
            // the first and last; the text must therefore include both quotes.
            int          n = szToken.Length - 1;
            StringBuilder b = new StringBuilder(n - 1);

            for (int i = 1; i < n; i++)
            {
                char c = szToken[i];

                switch (c)
                {
                    // A raw NUL, line feed or carriage return inside a literal is rejected.
                    case '\0':
                    case '\n':
                    case '\r':
                        throw new JSONException("Unterminated string");
                    case '\\':
                        i++;

                        // A backslash right before the closing quote is dropped without output.
                        if (i >= n)
                        {
                            continue;
                        }

                        c = szToken[i];

                        switch (c)
                        {
                            case 'b':
                                b.Append('\b');
                                break;
                            case 't':
                                b.Append('\t');
                                break;
                            case 'n':
                                b.Append('\n');
                                break;
                            case 'f':
                                b.Append('\f');
                                break;
                            case 'r':
                                b.Append('\r');
                                break;
                            case 'u':
                                try
                                {
                                    i++;
                                    string sz = szToken.Substring(i, 4);
                                    i += 3;
                                    c = Convert.ToChar(long.Parse(sz, NumberStyles.HexNumber));
                                    b.Append(c);
                                }
                                catch (Exception e)
                                {
                                    // Fewer than four characters left or a non-hex digit is
                                    // reported as an illegal escape.
                                    throw new JSONException("Illegal escape.", e);
                                }
                                break;
                            // Escaped quotes, backslash and slash stand for themselves.
                            case '"':
                            case '\'':
                            case '\\':
                            case '/':
                                b.Append(c);
                                break;
                            // Any other escape letter, \v for instance, throws.
                            default:
                                throw new JSONException("Illegal escape.");
                        }
                        break;
                    default:
                        b.Append(c);
                        break;
                }
            }

            return b.ToString();
        }

        /// <summary>
        /// Chars to Quote
        /// </summary>
        /// <param name="szText"></param>
        /// <returns></returns>
        public static string quoteStr(string szText)
        {
            // Builds one quoted literal in a fresh builder through quote.
            StringBuilder builder = new StringBuilder();

            quote(szText, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Chars to Quote
        /// </summary>
        /// <param name="szText"></param>
        /// <param name="oBuilder"></param>
        public static void quote(string szText, StringBuilder oBuilder)
        {
            // Null and empty text both become the empty literal "".
            if (szText == null || szText.Length == 0)
            {
                oBuilder.Append("\"\"");
                return;
            }

            char c  = '\0';
            char pc = '\0';
            int  n  = szText.Length;

            oBuilder.Append('"');
            for (int i = 0; i < n; ++i)
            {
                // pc holds the previous character so that the slash in "</" is written as "<\/".
                pc = c;
                c  = szText[i];

                switch (c)
                {
                    case '\\':
                    case '"':
                        oBuilder.Append('\\');
                        oBuilder.Append(c);
                        break;
                    case '/':
                        if (pc == '<')
                        {
                            oBuilder.Append('\\');
                        }

                        oBuilder.Append(c);
                        break;
                    case '\b':
                        oBuilder.Append("\\b");
                        break;
                    case '\t':
                        oBuilder.Append("\\t");
                        break;
                    case '\n':
                        oBuilder.Append("\\n");
                        break;
                    case '\f':
                        oBuilder.Append("\\f");
                        break;
                    case '\r':
                        oBuilder.Append("\\r");
                        break;
                    default:
                        if (c < ' ' || (c >= '\u0080' && c < '\u00a0') || (c >= '\u2000' && c < '\u2100'))
                        {
                            oBuilder.Append("\\u");
                            string sz = Convert.ToInt16(c).ToString("x");
                            oBuilder.Append("0000", 0, 4 - sz.Length);
                            oBuilder.Append(sz);
                        }
                        else
                        {
                            oBuilder.Append(c);
                        }
                        break;
                }
            }
            oBuilder.Append('"');
        }

        /// <summary>
        /// Current position
        /// </summary>
        protected  int           m_nAt;

        /// <summary>
        /// Length of json string
        /// </summary>
        protected  int           m_nLen;

        /// <summary>
        /// json string to tokenize
        /// </summary>
        protected  String        m_szJSON;
    }
}
