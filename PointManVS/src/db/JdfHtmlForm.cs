/*
 * Parses an HTML-rendered form file into four keyed lists: page background images, form fields,
 * CSS style rules, and input or textarea tags. Load walks the file line by line, expecting each
 * style rule, tag run, image and field on its own line. When AppData reports isAWS it hands off to
 * LoadAws instead, which parses the markup with HtmlAgilityPack and then rescans the raw lines for
 * a JavaScript field array. Both paths decode inline base64 PNGs into files under the caller's
 * image directory and run each style rule through LoadStyleBg and LoadStyleRect. The helper
 * methods log and swallow their own errors, while an exception reaching Load or LoadAws makes it
 * return false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PointManVS.json;
using PointManVS.utils;
using HtmlAgilityPack;

namespace PointManVS.db
{
    /// <summary>
    /// Nothing here clears the lists, so a second Load on the same instance adds to what the first
    /// stored.
    /// </summary>
    public class JdfHtmlForm
    {
        /// <summary>
        /// Path of the HTML file; Load reads it once, while LoadAws reads it twice, first as a
        /// document and then line by line.
        /// </summary>
        public String m_oJdfHtmlFile;
        /// <summary>
        /// Decoded page images keyed by ID, for example page2 from a class of stl_page2.
        /// </summary>
        public ListHash<JdfHtmlImgFile> m_oFiles = new ListHash<JdfHtmlImgFile>();
        /// <summary>
        /// Fields keyed by the id taken from the field list.
        /// </summary>
        public ListHash<JdfHtmlFormField> m_oFields = new ListHash<JdfHtmlFormField>();
        /// <summary>
        /// Parsed CSS rules keyed by their selector text.
        /// </summary>
        public ListHash<JdfHtmlStyle> m_oStyles = new ListHash<JdfHtmlStyle>();
        /// <summary>
        /// input and textarea tags keyed by their id attribute, which stays empty when the element
        /// has none.
        /// </summary>
        public ListHash<JdfHtmlTag> m_oTags = new ListHash<JdfHtmlTag>();

        public JdfHtmlForm(String oJdfHtmlFile)
        {
            m_oJdfHtmlFile = oJdfHtmlFile;
        }

        public Boolean Load(String oImgOutDir)
        {
            try
            {
                // The AWS layout is handled entirely by LoadAws; nothing below runs for it.
                if (AppData.get().isAWS())
                {
                    return LoadAws(oImgOutDir);
                }

                int nObjs = 0;
                // Field lines are gathered into one JSON array text, with each PdfField argument
                // list becoming an inner array, so a single parse yields all fields.
                StringBuilder oFieldList = new StringBuilder();
                oFieldList.Append("[");

                String szLine;
                using (StreamReader file = new StreamReader(m_oJdfHtmlFile))
                {
                    // check for style lines first
                    Boolean bStyle = false;
                    // The legacy format is line-oriented, and a line matching none of the prefixes
                    // below is ignored.
                    while ((szLine = file.ReadLine()) != null)
                    {
                        // Every line between a <style> line and a </style> line is treated as one
                        // complete CSS rule.
                        if (bStyle)
                        {
                            if (szLine.StartsWith("</style>"))
                            {
                                bStyle = false;
                                continue;
                            }
                            LoadStyleLine(szLine);
                            continue;
                        }

                        if (szLine.StartsWith("<style>"))
                        {
                            bStyle = true;
                            continue;
                        }

                        // Prefixes are tested at column 0, so indented markup is not recognised.
                        if (szLine.StartsWith("<input") || szLine.StartsWith("<textarea"))
                        {
                            LoadTagLine(szLine);
                            continue;
                        }

                        // img lines
                        if (szLine.StartsWith("<img src=\"data:image/png;base64,"))
                        {
                            JdfHtmlImgFile oImg = new JdfHtmlImgFile();
                            // The image ID comes from the last class="stl_page attribute on the
                            // line. Skipping its 11-character class="stl_ part leaves, for
                            // example, page2 for class="stl_page2". Lines without that class or
                            // without a closing quote are skipped.
                            int nAt = szLine.LastIndexOf("class=\"stl_page");
                            if (nAt < 0) continue;
                            nAt = nAt + 11;
                            int nStop = szLine.IndexOf('"', nAt);
                            if (nStop < 0) continue;
                            oImg.m_szID = szLine.Substring(nAt, nStop - nAt);
                            // Index 32 is the length of the <img src="data:image/png;base64,
                            // prefix, so the base64 payload runs from there to the next quote.
                            nAt = 32;
                            nStop = szLine.IndexOf('"', nAt);
                            if (nStop < 0) continue;
                            szLine = szLine.Substring(nAt, nStop - nAt);
                            String szImgName = oImg.m_szID + ".png";
                            // Only a bare file name is accepted. An ID with a directory part makes
                            // GetFileName differ, and that image is skipped instead of being
                            // written outside oImgOutDir.
                            if (Path.GetFileName(szImgName) != szImgName) continue;
                            oImg.m_szFile = Path.Combine(oImgOutDir, szImgName);

                            // Invalid base64 throws here, and the outer handler makes the whole
                            // Load return false; images decoded earlier stay written and listed.
                            Byte[] aIn = Convert.FromBase64String(szLine);
                            // FileMode.Create overwrites an image of the same name left by an
                            // earlier load.
                            using (FileStream oOut = new FileStream(oImg.m_szFile, FileMode.Create, FileAccess.Write))
                            {
                                oOut.Write(aIn, 0, aIn.Length);
                            }
                            m_oFiles.put(oImg.m_szID, oImg);
                            continue;
                        }

                        if (szLine.StartsWith("window.g_aFields["))
                        {
                            // Only the argument list of new PdfField(...) is kept: 13 skips the
                            // constructor text, and the last ); ends it. Example:
                            // window.g_aFields[0]=new PdfField("f1",0,"text",...); appends
                            // ["f1",0,"text",...] to the array text.
                            int nStart = szLine.IndexOf("new PdfField(");
                            int nStop = szLine.LastIndexOf(");");
                            if (nStart >= 0 && nStop >= 0)
                            {
                                nStart = nStart + 13;
                                szLine = szLine.Substring(nStart, nStop - nStart);

                                // The comma goes before every inner array after the first, so the
                                // joined text stays a valid JSON array.
                                if (nObjs > 0)
                                {
                                    oFieldList.Append(",");
                                }
                                oFieldList.Append("[");
                                oFieldList.Append(szLine);
                                oFieldList.Append("]");
                                nObjs++;
                            }
                        }
                    }
                }

                // close the array
                oFieldList.Append("]");

                // A file with no field lines counts as a failed load, even if styles, tags and
                // images were already read.
                if (nObjs == 0)
                {
                    return false;
                }

                String szOneList = oFieldList.ToString();
                JSONTokener oTokens = new JSONTokener(szOneList);
                // NextValue parses the whole text as one value; for well-formed input this is the
                // outer array of per-field arrays.
                JSONArray oArray = (JSONArray)oTokens.NextValue();
                if (oArray == null)
                {
                    return false;
                }

                // Each PdfField argument list is read by position: 0 id, 2 type, 3 page, 4 rect, 5
                // display, 6 read-only, 8 value, 11 style; positions 1, 7, 9 and 10 are not used.
                for (int i = 0; i < oArray.Count; i++)
                {
                    JdfHtmlFormField oField = new JdfHtmlFormField();
                    JSONArray a = oArray.GetJSONArray(i);
                    oField.m_szID = a.GetString(0);
                    oField.m_szType = a.GetString(2);
                    oField.m_nPage = a.GetInt(3);
                    oField.m_nDisplay = a.GetInt(5);
                    oField.m_bReadOnly = a.GetBoolean(6);
                    oField.m_szValue = a.GetString(8);
                    oField.m_szStyle = a.GetString(11);

                    JSONArray aRect = a.GetJSONArray(4);
                    oField.m_oRect = new RectF(
                        (float)aRect.GetDouble(0),
                        (float)aRect.GetDouble(1),
                        (float)aRect.GetDouble(2),
                        (float)aRect.GetDouble(3));
                    m_oFields.put(oField.m_szID, oField);
                }
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.Load", e);
            }
            return false;
        }

        // with the new HTML 5 environment, the forms are no longer embedded in the HTML code and we need to read in prepared JS field sections to get the line and pages
        public Boolean LoadAws(String oImgOutDir)
        {
            try
            {
                // read full HTML document
                HtmlDocument doc = new HtmlDocument();
                // The parsed document supplies the style, input, textarea and img elements; the
                // field list is not taken from it but from a second, line-based read further down.
                doc.Load(m_oJdfHtmlFile);

                /* FIRST PROCESS HTML DOCUMENT BODY */
                foreach (HtmlNode node in doc.DocumentNode.Descendants("style").ToList())
                {
                    // A style element can hold many rules. LoadStyleLineAws returns the index just
                    // past each rule's closing brace, or -1 when no further rule is found or
                    // parsing fails, which ends this loop.
                    int nAt = 0;
                    String szInnerTxt = node.InnerText;
                    while(nAt >= 0)
                    {
                        nAt = LoadStyleLineAws(szInnerTxt, nAt);
                    }
                }
                foreach (HtmlNode node in doc.DocumentNode.Descendants("input").ToList())
                {
                    LoadTagBodyAws(node);
                }
                foreach (HtmlNode node in doc.DocumentNode.Descendants("textarea").ToList())
                {
                    LoadTagBodyAws(node);
                }
                foreach (HtmlNode node in doc.DocumentNode.Descendants("img").ToList())
                {
                    // Empty defaults make elements lacking src or class fail the prefix test below
                    // instead of throwing.
                    String szSrc = "";
                    String szClass = "";
                    foreach(HtmlAttribute attr in node.Attributes)
                    {
                        if(attr.Name == "src")
                        {
                            szSrc = attr.Value;
                        }
                        else if (attr.Name == "class")
                        {
                            szClass = attr.Value;
                        }
                    }
                    if (szSrc.StartsWith("data:image/png;base64,") && szClass.StartsWith("stl_page"))
                    {
                        JdfHtmlImgFile oImg = new JdfHtmlImgFile();
                        // Substring(4) drops the stl_ prefix, so class stl_page1 gives ID page1;
                        // 22 is the length of the data:image/png;base64, prefix of src.
                        oImg.m_szID = szClass.Substring(4);
                        String szIn = szSrc.Substring(22);
                        String szImgName = oImg.m_szID + ".png";
                        if (Path.GetFileName(szImgName) != szImgName) continue;
                        oImg.m_szFile = Path.Combine(oImgOutDir, szImgName);

                        // As in Load, bad base64 aborts the whole load through the outer handler.
                        Byte[] aIn = Convert.FromBase64String(szIn);
                        using (FileStream oOut = new FileStream(oImg.m_szFile, FileMode.Create, FileAccess.Write))
                        {
                            oOut.Write(aIn, 0, aIn.Length);
                        }
                        m_oFiles.put(oImg.m_szID, oImg);

                        continue;
                    }
                }

                /* THEN READ FORM FIELDS AND UPDATE ENTRIES */
                StringBuilder oFieldList = new StringBuilder();
                oFieldList.Append("[");
                // read JS lines
                String szLine;
                // The field array is found by text, not through the DOM. After the line containing
                // the script opening with var aFieldList=[, every following line is appended until
                // a line that is exactly ];. Anything after the bracket on the opening line is not
                // captured.
                using (StreamReader file = new StreamReader(m_oJdfHtmlFile))
                {
                    Boolean bFieldList = false;
                    while ((szLine = file.ReadLine()) != null)
                    {
                        if (bFieldList)
                        {
                            if (szLine == "];")
                            {
                                break;
                            }
                            oFieldList.Append(szLine);
                        }
                        else if (szLine.Contains("<script type=\"text/javascript\">var aFieldList=["))
                        {
                            bFieldList = true;
                        }
                    }
                }

                // close the array
                oFieldList.Append("]");

                // With no field-list script the text is just [], which parses to an empty array,
                // so unlike Load this path still returns true with no fields.
                String szOneList = oFieldList.ToString();
                JSONTokener oTokens = new JSONTokener(szOneList);
                JSONArray oArray = (JSONArray)oTokens.NextValue();
                if (oArray == null)
                {
                    return false;
                }

                // Here each field is a JSON object with named keys instead of a positional array.
                for (int i = 0; i < oArray.Count; i++)
                {
                    JdfHtmlFormField oField = new JdfHtmlFormField();
                    JSONObject o = oArray.GetJSONObject(i);
                    oField.m_szID = JsonUtils.getString(o, "id");
                    oField.m_szType = JsonUtils.getString(o, "type");
                    // The page defaults to 1 when the key is missing.
                    oField.m_nPage = JsonUtils.getInt(o, "page", 1);
                    // m_nDisplay becomes 1 only when visible is the string false, otherwise 0;
                    // readonly counts only when it is the string true.
                    oField.m_nDisplay = (JsonUtils.getString(o, "visible") == "false") ? 1 : 0;
                    oField.m_bReadOnly = (JsonUtils.getString(o, "readonly") == "true");
                    oField.m_szValue = "";
                    oField.m_szStyle = "";

                    // need to convert html <input with class '.check' or 'radio'
                    if(oField.m_szType == "checkbox")
                    {
                        oField.m_szStyle = "check";
                    }
                    else if (oField.m_szType == "radio")
                    {
                        oField.m_szStyle = "circle";
                        oField.m_szType = "radiobutton";
                    }

                    // Without a rect the field is still stored, with a placeholder 0,0,100,100
                    // rectangle, and the gap is logged.
                    JSONArray aRect = JsonUtils.getArray(o, "rect");
                    if(aRect != null)
                    {
                        oField.m_oRect = new RectF(
                            (float)aRect.GetDouble(0),
                            (float)aRect.GetDouble(1),
                            (float)aRect.GetDouble(2),
                            (float)aRect.GetDouble(3));
                    }
                    else
                    {
                        oField.m_oRect = new RectF(0, 0, 100, 100);
                        App.e("JdfHtmlForm.LoadAws", "rect missing: " + oField.m_szID);
                    }

                    m_oFields.put(oField.m_szID, oField);
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadAws", e);
            }
            return false;
        }

        /// <summary>
        /// Copies the class, id, value and type attributes of an input or textarea node into a tag
        /// keyed by id. Other attributes are ignored, missing ones stay empty, and an attribute
        /// that occurs twice keeps its last value.
        /// </summary>
        protected void LoadTagBodyAws(HtmlNode oNode)
        {
            try
            {
                JdfHtmlTag oTag = new JdfHtmlTag();
                oTag.m_szTag = oNode.Name;
                foreach (HtmlAttribute attr in oNode.Attributes)
                {
                    if (attr.Name == "class")
                    {
                        oTag.m_szClass = attr.Value;
                    }
                    else if (attr.Name == "id")
                    {
                        oTag.m_szID = attr.Value;
                    }
                    else if (attr.Name == "value")
                    {
                        oTag.m_szValue = attr.Value;
                    }
                    else if (attr.Name == "type")
                    {
                        oTag.m_szType = attr.Value;
                    }
                }

                m_oTags.put(oTag.m_szID, oTag);
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadTagBodyAws", e);
            }
        }

        /// <summary>
        /// Splits a line into its &lt;...&gt; segments and passes each segment's text, without the
        /// angle brackets, to LoadTagBody. Example: &lt;input id="a"
        /// type="text"&gt;&lt;/textarea&gt; yields input id="a" type="text" and /textarea, and
        /// LoadTagBody drops the second because it has no space. Stops at a &lt; with no later
        /// &gt;.
        /// </summary>
        protected void LoadTagLine(String sz)
        {
            try
            {
                int nAt = 0;
                int nStart = 0;
                int nStop = 0;
                while (true)
                {
                    nStart = sz.IndexOf('<', nAt);
                    if (nStart < 0) break;
                    nStart++;
                    nStop = sz.IndexOf(">", nStart);
                    if (nStop < 0) break;
                    String szTag = sz.Substring(nStart, nStop - nStart);
                    LoadTagBody(szTag);
                    nAt = nStop + 1;
                }
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadTagLine", e);
            }
        }

        /// <summary>
        /// Reads a tag name and four attributes from the text inside one tag. The name is
        /// everything before the first space, so a segment without a space adds nothing.
        /// </summary>
        protected void LoadTagBody(String sz)
        {
            try
            {
                var oStyle = new JdfHtmlTag();

                int nAt = 0;
                int nStop = 0;

                nAt = sz.IndexOf(' ');
                if (nAt < 0) return;
                oStyle.m_szTag = sz.Substring(0, nAt);

                // Each attribute is found at the first occurrence of a space, its name, = and an
                // opening quote. The offset skips that pattern (8 for class and value, 5 for id, 7
                // for type), and the value runs to the next quote, taken verbatim without entity
                // decoding.
                nAt = sz.IndexOf(" class=\"");
                if (nAt >= 0)
                {
                    nAt = nAt + 8;
                    nStop = sz.IndexOf('"', nAt);
                    if (nStop >= 0)
                    {
                        oStyle.m_szClass = sz.Substring(nAt, nStop - nAt);
                    }
                }

                nAt = sz.IndexOf(" id=\"");
                if (nAt >= 0)
                {
                    nAt = nAt + 5;
                    nStop = sz.IndexOf('"', nAt);
                    if (nStop >= 0)
                    {
                        oStyle.m_szID = sz.Substring(nAt, nStop - nAt);
                    }
                }

                nAt = sz.IndexOf(" value=\"");
                if (nAt >= 0)
                {
                    nAt = nAt + 8;
                    nStop = sz.IndexOf('"', nAt);
                    if (nStop >= 0)
                    {
                        oStyle.m_szValue = sz.Substring(nAt, nStop - nAt);
                    }
                }

                nAt = sz.IndexOf(" type=\"");
                if (nAt >= 0)
                {
                    nAt = nAt + 7;
                    nStop = sz.IndexOf('"', nAt);
                    if (nStop >= 0)
                    {
                        oStyle.m_szType = sz.Substring(nAt, nStop - nAt);
                    }
                }

                // A tag with no id attribute is stored under an empty key.
                m_oTags.put(oStyle.m_szID, oStyle);
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadTagLine", e);
            }
        }

        /// <summary>
        /// Parses one CSS rule written on a single line: the selector comes before {, and the
        /// declarations lie between { and the first }.
        /// </summary>
        protected void LoadStyleLine(String sz)
        {
            try
            {
                var oStyle = new JdfHtmlStyle();

                int nAt = sz.IndexOf('{');
                int nStop = sz.IndexOf("}");

                if (nAt < 0 || nStop < 0) return;
                String szTag = sz.Substring(0, nAt).Trim();
                nAt = nAt + 1;

                sz = sz.Substring(nAt, nStop - nAt);
                int nPos = 0;
                // Declarations are split at : and then at ;. A declaration without a trailing ; is
                // dropped, because the loop stops when no ; follows.
                while (true)
                {
                    nAt = sz.IndexOf(':', nPos);
                    if (nAt < 0) break;
                    String k = sz.Substring(nPos, nAt - nPos).Trim();
                    nAt++;
                    nStop = sz.IndexOf("url(", nAt);
                    // When the value starts with url( right after the colon, or after one
                    // character such as a space, it runs to the ); instead, so the ; inside
                    // data:image/png;base64, does not split it; the +1 keeps the closing
                    // parenthesis. Example: left:10px; background: url(data:image/png;base64,xyz);
                    // gives left=10px and background=url(data:image/png;base64,xyz).
                    if (nStop >= 0 && (nStop - nAt == 0 || nStop - nAt == 1))
                    {
                        nStop = sz.IndexOf(");", nAt);
                        if (nStop < 0) break;
                        nStop = nStop + 1;
                    }
                    else
                    {
                        nStop = sz.IndexOf(";", nAt);
                        if (nStop < 0) break;
                    }

                    String v = sz.Substring(nAt, nStop - nAt).Trim();
                    oStyle.m_oBody.put(k, v);
                    nPos = nStop + 1;
                }

                // The background bytes and the rectangle are derived from the parsed body before
                // the style is stored under its selector.
                LoadStyleBg(oStyle);
                LoadStyleRect(oStyle);

                m_oStyles.put(szTag, oStyle);
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadStyleLine", e);
            }
        }

        /// <summary>
        /// Parses the rule that starts at nAt in a text holding several rules and returns the index
        /// just past its }, so the caller can walk all rules. Example: for
        /// .a{left:1px;}.b{top:2px;} a call at 0 stores .a and returns 13, a call at 13 stores .b,
        /// and the next call finds no { and returns -1.
        /// </summary>
        protected int LoadStyleLineAws(String sz, int nAt)
        {
            try
            {
                var oStyle = new JdfHtmlStyle();
                int nStop = sz.IndexOf('{', nAt);
                int nTagEnd = sz.IndexOf("}", nAt);
                int nRet = nTagEnd + 1;

                if (nStop < 0 || nTagEnd < 0) return -1;
                String szTag = sz.Substring(nAt, nStop - nAt).Trim();
                App.e("JdfHtmlForm.LoadStyleLineAws", szTag);
                nStop = nStop + 1;

                sz = sz.Substring(nStop, nTagEnd - nStop);
                int nPos = 0;
                while (true)
                {
                    nAt = sz.IndexOf(':', nPos);
                    if (nAt < 0) break;
                    String k = sz.Substring(nPos, nAt - nPos).Trim();
                    nAt = nAt + 1;
                    // Same url( rule as in LoadStyleLine: a value starting with url( at most one
                    // character after the colon runs to );, otherwise to the next ;.
                    nStop = sz.IndexOf("url(", nAt);
                    int nEnd;
                    if (nStop >= 0)
                    {
                        int nStart = nStop - nAt;
                        if (nStart == 0 || nStart == 1)
                        {
                            nEnd = sz.IndexOf(");", nAt);
                            if (nEnd < 0) break;
                            nEnd = nEnd + 1;
                        }
                        else
                        {
                            nEnd = sz.IndexOf(";", nAt);
                            if (nEnd < 0) break;
                        }
                    }
                    else
                    {
                        nEnd = sz.IndexOf(";", nAt);
                        if (nEnd < 0) break;
                    }

                    String v = sz.Substring(nAt, nEnd - nAt).Trim();
                    oStyle.m_oBody.put(k, v);
                    nPos = nEnd + 1;
                }

                LoadStyleBg(oStyle);
                LoadStyleRect(oStyle);

                m_oStyles.put(szTag, oStyle);
                return nRet;
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadStyleLineAws", e);
            }
            // An exception yields -1, so the remaining rules of that style element are skipped.
            return -1;
        }

        /// <summary>
        /// Builds the style's rectangle from left, top, width and height. It drops the last two
        /// characters of each value as a unit suffix and parses the rest with the invariant
        /// culture. Example: left 12.5px, top 40px, width 100px and height 20px give (12.5, 40,
        /// 112.5, 60).
        /// </summary>
        protected void LoadStyleRect(JdfHtmlStyle oStyle)
        {
            try
            {
                String szLeft = oStyle.m_oBody.get("left");
                // A missing value, or one shorter than three characters, leaves m_oRect unset; a
                // value that fails to parse is logged and also leaves it unset.
                if (szLeft == null || szLeft.Length < 3) return;
                String szTop = oStyle.m_oBody.get("top");
                if (szTop == null || szTop.Length < 3) return;
                float fLeft = float.Parse(szLeft.Substring(0, szLeft.Length - 2), CultureInfo.InvariantCulture);
                float fTop = float.Parse(szTop.Substring(0, szTop.Length - 2), CultureInfo.InvariantCulture);

                String szWidth = oStyle.m_oBody.get("width");
                // Without a width the rect is placed at left and top with 0 for its other two
                // arguments; with a width but no usable height nothing is set.
                if (szWidth == null || szWidth.Length < 3)
                {
                    oStyle.m_oRect = new RectF(fLeft, fTop, 0, 0);
                    return;
                }
                String szHeight = oStyle.m_oBody.get("height");
                if (szHeight == null || szHeight.Length < 3) return;
                float fWidth = float.Parse(szWidth.Substring(0, szWidth.Length - 2), CultureInfo.InvariantCulture);
                float fHeight = float.Parse(szHeight.Substring(0, szHeight.Length - 2), CultureInfo.InvariantCulture);

                oStyle.m_oRect = new RectF(fLeft, fTop, fLeft + fWidth, fTop + fHeight);
            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadStyleLine", e);
            }
        }

        /// <summary>
        /// Decodes the base64 text between base64, and the last ) of the background value into
        /// m_aBackground. A missing, short or unmatched value leaves the field null, and text that
        /// fails to decode is logged.
        /// </summary>
        protected void LoadStyleBg(JdfHtmlStyle oStyle)
        {
            try
            {
                String szBg = oStyle.m_oBody.get("background");
                if (szBg == null || szBg.Length < 3) return;

                int nAt = szBg.IndexOf("base64,");
                int nStop = szBg.LastIndexOf(")");
                if (nAt < 0 || nStop < 0) return;
                nAt = nAt + 7;

                String sz = szBg.Substring(nAt, nStop - nAt);
                oStyle.m_aBackground = Convert.FromBase64String(sz);

            }
            catch (Exception e)
            {
                App.e("JdfHtmlForm.LoadStyleBg", e);
            }
        }
    }

}
