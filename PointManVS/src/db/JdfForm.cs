/*
 * Holds one form document, made of PDF page rectangles, named field values, drawn annotations and
 * image stamps, and reads and writes it as a single JSON file. Annotation geometry is stored
 * relative to each PDF page. setAnnotations converts incoming screen (native) coordinates into
 * that space, and getAnnotations converts them back using the current native page rectangles, so
 * both need native page lists indexed like m_aPdfPageLocs. Save writes every section with numbers
 * as strings and embeds stamp images as base64. Load rebuilds each section and writes the stamp
 * images back out to a directory. Most methods catch and log their own exceptions and report
 * failure as false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    /*******************************
     * JdfForm
     * Managed JDF Form file.
    *******************************/
    public class JdfForm
    {
        /// <summary>
        /// File used by Save() and Load().
        /// </summary>
        public string m_oJdfFile;
        public const float PDF_SCALE = 0.75f;   // Dimensions are stored at 96dpi

        /// <summary>
        /// Saved and loaded as "file_id" and "masterform_id".
        /// </summary>
        protected string m_szFileID = "";
        protected string m_szMasterFormID = "";
        /// <summary>
        /// One rectangle per PDF page; an annotation's m_nPageIndex indexes this list and the
        /// native page list alike.
        /// </summary>
        protected List<RectF> m_aPdfPageLocs = new List<RectF>();

        /// <summary>
        /// Fields, annotations and stamps are keyed by their own IDs.
        /// </summary>
        protected ListHash<JdfFormField> m_oFields = new ListHash<JdfFormField>();
        protected ListHash<Annotation> m_oAnnotations = new ListHash<Annotation>();
        protected ListHash<JdfFormImgStamp> m_oStamps = new ListHash<JdfFormImgStamp>();

        // Constructors
        public JdfForm(string oJdfFile)
        {
            m_oJdfFile = oJdfFile;
        }

        /// <summary>
        /// The extension check is case-sensitive, so "form.JDF" returns false.
        /// </summary>
        public static bool IsJdf(string szFile)
        {
            if (szFile == null) return false;
            return (szFile.EndsWith(".jdf"));
        }

        public static bool IsPdf(string szFile)
        {
            if (szFile == null) return false;
            return (szFile.EndsWith(".pdf"));
        }

        // Getters
        public List<RectF> getPageLocs() { return m_aPdfPageLocs; }

        // Fields and Annotations - Getters
        public ListHash<JdfFormField> getFields() { return m_oFields; }
        public ListHash<Annotation> getAnnotations() { return m_oAnnotations; }

        /***************
         * Reset page, field and values Setters
         ***************/
        public List<Annotation> getAnnotations(List<RectF> oNativePageLocs, int nPage)
        {
            try
            {
                List<Annotation> aAnnots = new List<Annotation>();
                for (int nAnnotIdx = 0; nAnnotIdx < m_oAnnotations.size(); nAnnotIdx++)
                {
                    Annotation oAnn = m_oAnnotations.get (nAnnotIdx);
                    // Skips annotations on other pages only when a specific page was asked for.
                    if (oAnn.m_nPageIndex != nPage && nPage >= 0) continue;
                    RectF oPdfPageLoc = m_aPdfPageLocs[oAnn.m_nPageIndex];
                    RectF oNativePageLoc = oNativePageLocs[oAnn.m_nPageIndex];

                    // Only the page sizes set the scale. For example, a PDF page 612 wide shown at
                    // native width 1224 starting at Left 100 gives scale 2, so a stored x of 100
                    // becomes 100*2+100 = 300.
                    float fNativeXScale = (oNativePageLoc.Right - oNativePageLoc.Left) / (oPdfPageLoc.Right - oPdfPageLoc.Left);
                    float fNativeYScale = (oNativePageLoc.Bottom - oNativePageLoc.Top) / (oPdfPageLoc.Bottom - oPdfPageLoc.Top);

                    oAnn.m_oRectNative.Left = (oAnn.m_oRectNative.Left) * fNativeXScale + oNativePageLoc.Left;
                    oAnn.m_oRectNative.Top = (oAnn.m_oRectNative.Top) * fNativeYScale + oNativePageLoc.Top;
                    oAnn.m_oRectNative.Right = (oAnn.m_oRectNative.Right) * fNativeXScale + oNativePageLoc.Left;
                    oAnn.m_oRectNative.Bottom = (oAnn.m_oRectNative.Bottom) * fNativeYScale + oNativePageLoc.Top;
                    // Each line is a flat array of x,y pairs, so even indexes are scaled
                    // horizontally and odd indexes vertically.
                    if (oAnn.m_ppLines != null)
                    {
                        for (int i = 0; i < oAnn.m_ppLines.Length; i++)
                        {
                            float[] p = oAnn.m_ppLines[i];
                            for (int e = 0; e < p.Length; e+=2)
                            {
                                p[e] = p[e] * fNativeXScale + oNativePageLoc.Left;
                                p[e + 1] = p[e + 1] * fNativeYScale + oNativePageLoc.Top;
                            }
                        }
                    }
                    aAnnots.Add (oAnn);
                }
                return aAnnots;
            }
            catch (Exception e)
            {
                App.e("JdfForm.getAnnotations", e);
            }
            return null;
        }

        /// <summary>
        /// Replaces the page list. Null entries are skipped, so the pages after them move down one
        /// index.
        /// </summary>
        public void setPdfPageLocs(List<RectF> aPdfPageLocs)
        {
            try
            {
                m_aPdfPageLocs.Clear();
                for (int nIdx = 0; nIdx < aPdfPageLocs.Count; nIdx++)
                {
                    RectF oRect = aPdfPageLocs[nIdx];
                    if (oRect == null) continue;
                    m_aPdfPageLocs.Add(oRect);
                }
            }
            catch (Exception e)
            {
                App.e("JdfForm.setPdfPageLocs", e);
            }
        }

        /// <summary>
        /// Sets only values: each key is matched against an existing field ID, and keys with no
        /// matching field are ignored. The field list itself is not changed.
        /// </summary>
        public void setFields(ListHash<string> aExportList)
        {
            try
            {
                int nFieldCount = aExportList.size();
                for (int nIdx = 0; nIdx < nFieldCount; nIdx++)
                {
                    JdfFormField oNewField = m_oFields.get(aExportList.getKey(nIdx));
                    if (oNewField == null) continue;
                    oNewField.m_szValue = aExportList.get(nIdx);
                }
            }
            catch (Exception e)
            {
                App.e("JdfForm.setFields", e);
            }
        }

        /// <summary>
        /// Replaces the field list, keying each non-null field by its m_szID.
        /// </summary>
        public void setFields(ListHash<JdfFormField> oFields)
        {
            try
            {
                m_oFields.clear();
                for (int nFieldIdx = 0; nFieldIdx < oFields.size(); nFieldIdx++)
                {
                    JdfFormField oFld = oFields.get(nFieldIdx);
                    if (oFld == null) continue;
                    m_oFields.put(oFld.m_szID, oFld);
                }
            }
            catch (Exception e)
            {
                App.e("JdfForm.setFields", e);
            }
        }

        /// <summary>
        /// Replaces all annotations and stamps with the given ones, first converting each from
        /// native to page-relative coordinates; this is the inverse of getAnnotations.
        /// </summary>
        public void setAnnotations(List<Annotation> aExportAnnots, List<RectF> oNativePageLocs, string oTempDir)
        {
            try
            {
                m_oAnnotations.clear();
                m_oStamps.clear();
                int nAnnotCount = aExportAnnots.Count;
                for (int nAnnotIdx = 0; nAnnotIdx < nAnnotCount; nAnnotIdx++)
                {
                    Annotation oAnnot = aExportAnnots[nAnnotIdx];
                    RectF oPdfPageLoc = m_aPdfPageLocs[oAnnot.m_nPageIndex];
                    RectF oNativePageLoc = oNativePageLocs[oAnnot.m_nPageIndex];

                    // For example, a native page at Left 100 and 1224 wide with a PDF page 612
                    // wide gives scale 0.5, so native x 300 becomes (300-100)*0.5 = 100.
                    float fPdfXScale = (oPdfPageLoc.Right - oPdfPageLoc.Left) / (oNativePageLoc.Right - oNativePageLoc.Left);
                    float fPdfYScale = (oPdfPageLoc.Bottom - oPdfPageLoc.Top) / (oNativePageLoc.Bottom - oNativePageLoc.Top);

                    oAnnot.m_oRectNative.Left = (oAnnot.m_oRectNative.Left - oNativePageLoc.Left) * fPdfXScale;
                    oAnnot.m_oRectNative.Top = (oAnnot.m_oRectNative.Top - oNativePageLoc.Top) * fPdfYScale;
                    oAnnot.m_oRectNative.Right = (oAnnot.m_oRectNative.Right - oNativePageLoc.Left) * fPdfXScale;
                    oAnnot.m_oRectNative.Bottom = (oAnnot.m_oRectNative.Bottom - oNativePageLoc.Top) * fPdfYScale;
                    if (oAnnot.m_ppLines != null)
                    {
                        for (int i = 0; i < oAnnot.m_ppLines.Length; i++)
                        {
                            float[] p = oAnnot.m_ppLines[i];
                            for (int e = 0; e < p.Length; e += 2)
                            {
                                p[e] = (p[e] - oNativePageLoc.Left) * fPdfXScale;
                                p[e + 1] = (p[e + 1] - oNativePageLoc.Top) * fPdfYScale;
                            }
                        }
                    }

                    // Image and signature-image annotations each get a stamp record whose file is
                    // "<ID>.jpg" in oTempDir. SaveImgStamp later reads the image from that path.
                    if (oAnnot.m_nType == Annotation.TYPE_IMAGE || oAnnot.m_nType == Annotation.TYPE_SIGN_IMAGE)
                    {
                        JdfFormImgStamp oStamp = new JdfFormImgStamp();
                        oStamp.m_szID = oAnnot.m_szID;
                        oStamp.m_szFileName = oAnnot.m_szID + ".jpg";
                        oStamp.m_oFile = Path.Combine(oTempDir, oStamp.m_szFileName);
                        m_oStamps.put(oStamp.m_szID, oStamp);
                    }
                    m_oAnnotations.put(oAnnot.m_szID, oAnnot);
                }
            }
            catch (Exception e)
            {
                App.e("JdfForm.setAnnotations", e);
            }
        }

        /***************
         * Create new JDF Form
         ***************/
        public bool BuildNew(string szFileID, string szMasterFormID, List<RectF> aPages, ListHash<JdfFormField> oFields)
        {
            try
            {
                m_szFileID = szFileID;
                m_szMasterFormID = szMasterFormID;
                setPdfPageLocs(aPages);
                setFields(oFields);
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.BuildNew", e);
            }
            return false;
        }

        /// <summary>
        /// Replaces spaces with underscores, for example "Pipe Size" becomes "Pipe_Size".
        /// </summary>
        public static string ToFieldName(string szPropName)
        {
            return szPropName.Replace(' ', '_');
        }

        /***************
         * JDF Form - Save
         ***************/
        public bool Save()
        {
            return Save(m_oJdfFile);
        }

        /// <summary>
        /// Builds the whole JSON object first and writes the file only at the end. A failed
        /// annotation or stamp returns false before anything is written, leaving any existing file
        /// as it was.
        /// </summary>
        public bool Save(string oFile)
        {
            try
            {
                JSONObject oForm = new JSONObject();
                oForm.Put ("file_id", m_szFileID);
                oForm.Put ("masterform_id", m_szMasterFormID);

                JSONArray aaPages = new JSONArray();
                oForm.Put("pages", aaPages);
                // Each page is stored as four strings in the order Left, Top, Right, Bottom, the
                // same order Load reads them back.
                for (int nPageIdx = 0; nPageIdx < m_aPdfPageLocs.Count; nPageIdx++)
                {
                    RectF oRect = m_aPdfPageLocs[nPageIdx];
                    JSONArray aaRect = new JSONArray ();
                    aaRect.Put(oRect.Left.ToString());
                    aaRect.Put(oRect.Top.ToString());
                    aaRect.Put(oRect.Right.ToString());
                    aaRect.Put(oRect.Bottom.ToString());
                    aaPages.Put(aaRect);
                }

                JSONArray aaFields = new JSONArray ();
                oForm.Put("fields", aaFields);
                for (int nFieldIdx = 0; nFieldIdx < m_oFields.size(); nFieldIdx++)
                {
                    JdfFormField oField = m_oFields.get(nFieldIdx);
                    JSONObject oFieldObj = new JSONObject();
                    oFieldObj.Put("id", oField.m_szID);
                    oFieldObj.Put("type", oField.m_szType);
                    oFieldObj.Put("value", oField.m_szValue);
                    aaFields.Put(oFieldObj);
                }

                JSONArray aaAnnots = new JSONArray ();
                oForm.Put("annots", aaAnnots);
                for (int nAnnotIdx = 0; nAnnotIdx < m_oAnnotations.size(); nAnnotIdx++)
                {
                    Annotation oAnnot = m_oAnnotations.get(nAnnotIdx);
                    if (!SaveAnnotation(aaAnnots, oAnnot))
                            return false;
                }

                JSONArray aaStamps = new JSONArray ();
                oForm.Put("stamps", aaStamps);
                for (int nStampIdx = 0; nStampIdx < m_oStamps.size(); nStampIdx++)
                {
                    JdfFormImgStamp oStamp = m_oStamps.get(nStampIdx);
                    if (!SaveImgStamp(aaStamps, oStamp))
                        return false;
                }
                // Overwrites any existing file (append is false).
                using (StreamWriter oWriter = new StreamWriter(oFile, false))
                {
                    oWriter.Write (oForm.ToString());
                }
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.Save", e);
            }
            return false;
        }

        /// <summary>
        /// Appends one annotation object. Color goes through Annotation.ToHtmlColor; LoadAnnotation
        /// only accepts a "#"-prefixed hex value. Every number is written as a string.
        /// </summary>
        protected bool SaveAnnotation(JSONArray aaAnnot, Annotation oAnn)
        {
            try
            {
                JSONObject oAnnObj = new JSONObject();
                // Any type not listed below is written as "oval". On load, "oval" matches no
                // branch and stays TYPE_OVAL.
                string szType = "oval";
                if (oAnn.m_nType == Annotation.TYPE_RECT) szType = "rect";
                else if (oAnn.m_nType == Annotation.TYPE_LINE) szType = "line";
                else if (oAnn.m_nType == Annotation.TYPE_CHECK) szType = "check";
                else if (oAnn.m_nType == Annotation.TYPE_CIRC_VALVE) szType = "circ_valve";
                else if (oAnn.m_nType == Annotation.TYPE_CIRC_METER) szType = "circ_meter";
                else if (oAnn.m_nType == Annotation.TYPE_CIRC_TEE) szType = "circ_tee";
                else if (oAnn.m_nType == Annotation.TYPE_CIRC_ELBOW) szType = "circ_elbow";
                else if (oAnn.m_nType == Annotation.TYPE_IMAGE) szType = "image";
                else if (oAnn.m_nType == Annotation.TYPE_SIGNATURE) szType = "signature";
                else if (oAnn.m_nType == Annotation.TYPE_PENCIL) szType = "pencil";
                else if (oAnn.m_nType == Annotation.TYPE_SIGN_IMAGE) szType = "sign_image";

                string szColor = Annotation.ToHtmlColor(oAnn.m_nColor);
                oAnnObj.Put ("id", oAnn.m_szID);
                oAnnObj.Put ("type", szType);
                oAnnObj.Put ("color", szColor);
                oAnnObj.Put ("alpha", oAnn.m_nAlpha.ToString());
                oAnnObj.Put("line_width", oAnn.m_nLineWidth.ToString());
                oAnnObj.Put ("p", oAnn.m_nPageIndex.ToString());
                oAnnObj.Put("x1", oAnn.m_oRectNative.Left.ToString());
                oAnnObj.Put("y1", oAnn.m_oRectNative.Top.ToString());
                oAnnObj.Put("x2", oAnn.m_oRectNative.Right.ToString());
                oAnnObj.Put("y2", oAnn.m_oRectNative.Bottom.ToString());

                // The "draw" key is written only when the annotation has lines; each line becomes
                // an array of coordinate strings.
                if (oAnn.m_ppLines != null)
                {
                    JSONArray aaLine = new JSONArray();
                    oAnnObj.Put("draw", aaLine);
                    for (int i = 0; i < oAnn.m_ppLines.Length; i++)
                    {
                        float[] p = oAnn.m_ppLines[i];
                        JSONArray aaPt = new JSONArray();
                        aaLine.Put(aaPt);
                        for (int e = 0; e < p.Length; e++)
                        {
                            aaPt.Put(p[e].ToString());
                        }
                    }
                }

                aaAnnot.Put (oAnnObj);
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.SaveAnnotation", e);
            }
            return false;
        }

        /// <summary>
        /// Always writes the ID and bare file name. The image bytes are added as "base64" only when
        /// a full path is set and the file exists.
        /// </summary>
        protected bool SaveImgStamp(JSONArray aaStamp, JdfFormImgStamp oStamp)
        {
            try
            {
                JSONObject oImgObj = new JSONObject();
                oImgObj.Put ("id", oStamp.m_szID);
                oImgObj.Put ("file", oStamp.m_szFileName);
                if (oStamp.m_oFile != null)
                {
                    if (File.Exists(oStamp.m_oFile))
                    {
                        // Shared read-write access lets the file be read while another handle
                        // still has it open.
                        FileStream oInput = new FileStream(oStamp.m_oFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        byte[] aBytes = FileUtils.ReadFully(oInput);
                        oInput.Dispose();
                        string szBase64 = Convert.ToBase64String (aBytes);
                        oImgObj.Put ("base64", szBase64);
                    }
                }
                aaStamp.Put (oImgObj);
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.SaveImgStamp", e);
            }
            return false;
        }


        /***************
         * JDF Form - Load
         ***************/
        public bool Load(string oStampOutDir)
        {
            try
            {
                JSONObject oForm = JsonUtils.ParseFile(m_oJdfFile);
                if (oForm == null) return false;

                m_szFileID = JsonUtils.getString(oForm, "file_id");
                m_szMasterFormID = JsonUtils.getString(oForm, "masterform_id");

                m_aPdfPageLocs.Clear();
                JSONArray aaPages = JsonUtils.getArray(oForm, "pages");
                for (int nPageIdx = 0; nPageIdx < aaPages.Length(); nPageIdx++)
                {
                    JSONArray aaRect = aaPages.GetJSONArray(nPageIdx);
                    RectF oRect = new RectF();
                    // A value that is missing or not a number throws here; the exception is caught
                    // below and Load returns false.
                    oRect.Left = float.Parse(JsonUtils.getString (aaRect, 0));
                    oRect.Top = float.Parse(JsonUtils.getString (aaRect, 1));
                    oRect.Right = float.Parse(JsonUtils.getString (aaRect, 2));
                    oRect.Bottom = float.Parse(JsonUtils.getString (aaRect, 3));
                    m_aPdfPageLocs.Add(oRect);
                }

                m_oFields.clear();
                JSONArray aaFields = JsonUtils.getArray(oForm, "fields");
                for (int nFieldIdx = 0; nFieldIdx < aaFields.Length(); nFieldIdx++)
                {
                    JSONObject oFieldObj = aaFields.GetJSONObject(nFieldIdx);
                    JdfFormField oField = new JdfFormField();
                    oField.m_szID = JsonUtils.getString(oFieldObj, "id");
                    oField.m_szType = JsonUtils.getString(oFieldObj, "type");
                    oField.m_szValue = JsonUtils.getString(oFieldObj, "value");
                    m_oFields.put(oField.m_szID, oField);
                }

                m_oAnnotations.clear();
                JSONArray aaAnnots = JsonUtils.getArray(oForm, "annots");
                for (int nAnnotIdx = 0; nAnnotIdx < aaAnnots.Length(); nAnnotIdx++)
                {
                    JSONObject oAnnObj = aaAnnots.GetJSONObject(nAnnotIdx);
                    if (!LoadAnnotation(oAnnObj))
                        return false;
                }

                m_oStamps.clear();
                JSONArray aaStamps = JsonUtils.getArray(oForm, "stamps");
                for (int nStampIdx = 0; nStampIdx < aaStamps.Length(); nStampIdx++)
                {
                    JSONObject oStampObj = aaStamps.GetJSONObject(nStampIdx);
                    if (!LoadImgStamp(oStampObj, oStampOutDir))
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.Load", e);
            }
            return false;
        }

        /// <summary>
        /// Builds one annotation from its JSON and stores it under its ID, returning false if a
        /// required value cannot be parsed.
        /// </summary>
        protected bool LoadAnnotation(JSONObject oAnnJson)
        {
            try
            {
                Annotation oAnn = new Annotation();
                oAnn.m_szID = JsonUtils.getString(oAnnJson, "id");
                string szType = JsonUtils.getString (oAnnJson, "type");
                // Unknown type strings fall back to TYPE_OVAL.
                oAnn.m_nType = Annotation.TYPE_OVAL;
                if ("rect".Equals(szType)) oAnn.m_nType = Annotation.TYPE_RECT;
                else if ("line".Equals(szType)) oAnn.m_nType = Annotation.TYPE_LINE;
                else if ("check".Equals(szType)) oAnn.m_nType = Annotation.TYPE_CHECK;
                else if ("circ_valve".Equals(szType)) oAnn.m_nType = Annotation.TYPE_CIRC_VALVE;
                else if ("circ_meter".Equals(szType)) oAnn.m_nType = Annotation.TYPE_CIRC_METER;
                else if ("circ_tee".Equals(szType)) oAnn.m_nType = Annotation.TYPE_CIRC_TEE;
                else if ("circ_elbow".Equals(szType)) oAnn.m_nType = Annotation.TYPE_CIRC_ELBOW;
                else if ("image".Equals(szType)) oAnn.m_nType = Annotation.TYPE_IMAGE;
                else if ("signature".Equals(szType)) oAnn.m_nType = Annotation.TYPE_SIGNATURE;
                else if ("pencil".Equals(szType)) oAnn.m_nType = Annotation.TYPE_PENCIL;
                else if ("sign_image".Equals(szType)) oAnn.m_nType = Annotation.TYPE_SIGN_IMAGE;

                string szColor = JsonUtils.getString (oAnnJson, "color");
                // Color must be "#" followed by hex digits, for example "#FF0000" parses to
                // 0xFF0000. A value that will not parse is ignored and the default color is kept;
                // alpha and line width work the same way.
                if (szColor != null && szColor.Length > 1 && szColor.StartsWith("#"))
                {
                    try
                    {
                        oAnn.m_nColor = uint.Parse (szColor.Substring (1), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception) {}
                }
                string szAlpha = JsonUtils.getString(oAnnJson, "alpha");
                if (szAlpha != null && szAlpha.Length > 0)
                {
                    try
                    {
                        oAnn.m_nAlpha = int.Parse (szAlpha);
                    }
                    catch (Exception) {}
                }
                string szLineWidth = JsonUtils.getString(oAnnJson, "line_width");
                if (szLineWidth != null && szLineWidth.Length > 0)
                {
                    try
                    {
                        oAnn.m_nLineWidth = int.Parse (szLineWidth);
                    }
                    catch (Exception) {}
                }

                string szPageIndex = JsonUtils.getString(oAnnJson, "p");
                // An empty page value means page 0; the four corner values are required and throw
                // if they cannot be parsed.
                oAnn.m_nPageIndex = (szPageIndex.Length > 0 ? int.Parse(szPageIndex) : 0);
                oAnn.m_oRectNative.Left = float.Parse(JsonUtils.getString(oAnnJson, "x1"));
                oAnn.m_oRectNative.Top = float.Parse(JsonUtils.getString(oAnnJson, "y1"));
                oAnn.m_oRectNative.Right = float.Parse(JsonUtils.getString(oAnnJson, "x2"));
                oAnn.m_oRectNative.Bottom = float.Parse(JsonUtils.getString(oAnnJson, "y2"));

                // "draw" is optional; when present, each inner array becomes one float array of
                // the same length.
                JSONArray aaLine = oAnnJson.OptJSONArray("draw", null);
                if (aaLine != null)
                {
                    oAnn.m_ppLines = new float[aaLine.Length()][];
                    for (int i = 0; i < aaLine.Length(); i++)
                    {
                        JSONArray aaPt = aaLine.GetJSONArray(i);
                        float[] p = new float[aaPt.Length()];
                        oAnn.m_ppLines[i] = p;
                        for (int e = 0; e < p.Length; e++)
                        {
                            p[e] = float.Parse(JsonUtils.getString(aaPt, e));
                        }
                    }
                }

                m_oAnnotations.put(oAnn.m_szID, oAnn);
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.SaveAnnotation", e);
            }
            return false;
        }

        /// <summary>
        /// Registers a stamp and, when the output directory exists and the resolved file path stays
        /// inside it, decodes the base64 image to that file.
        /// </summary>
        protected bool LoadImgStamp(JSONObject oStampObj, string oOutDir)
        {
            try
            {
                JdfFormImgStamp oStamp = new JdfFormImgStamp();
                oStamp.m_szID = JsonUtils.getString(oStampObj, "id");
                oStamp.m_szFileName = JsonUtils.getString(oStampObj, "file");

                string szStampFile = (oOutDir != null && Directory.Exists(oOutDir)) ? Path.Combine(oOutDir, oStamp.m_szFileName) : null;
                if (szStampFile != null && IsInsideDir(oOutDir, szStampFile))
                {
                    oStamp.m_oFile = szStampFile;
                    string szBase64 = JsonUtils.getString(oStampObj, "base64");
                    byte[] aBytes = Convert.FromBase64String (szBase64);
                    using (FileStream fos = new FileStream(oStamp.m_oFile, FileMode.Create, FileAccess.Write))
                    {
                        fos.Write(aBytes, 0, aBytes.Length);
                    }
                }
                // The stamp is registered even when no file was written; its m_oFile then stays
                // null, and Save writes it without image data.
                m_oStamps.put(oStamp.m_szID, oStamp);
                return true;
            }
            catch (Exception e)
            {
                App.e("JdfForm.LoadImgStamp", e);
            }
            return false;
        }

        /// <summary>
        /// Compares full paths with a trailing separator added to the directory. With directory
        /// "/tmp/out": "/tmp/out/a.jpg" matches, "/tmp/out/../x.jpg" resolves to "/tmp/x.jpg" and
        /// does not, and "/tmp/outer/a.jpg" fails because of the separator. The comparison is
        /// ordinal, so case must match exactly.
        /// </summary>
        private static bool IsInsideDir(string szDir, string szPath)
        {
            string szBase = Path.GetFullPath(szDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(szPath).StartsWith(szBase, StringComparison.Ordinal);
        }
    }
}
