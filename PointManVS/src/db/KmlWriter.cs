/*
 * Writes a list of placemarks as one KML document. Save opens a UTF-8 XmlWriter, writes the kml
 * root and Document elements, then hands control to SavePlaceMarks, which makes three passes over
 * the same list. The first pass groups placemarks by a composite style ID and collects into each
 * KmlStyle every property, report-detail and pedigree field name seen on any placemark of that
 * group. The second pass writes one Style element per ID, each with an HTML balloon template built
 * from those names. The third writes a Folder of Placemark elements, each followed by one small
 * pedigree Placemark per vertex when it is a line or polygon, and every placemark writes an entry
 * for every field its style lists so the balloon script can pair names and values by position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;

using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PointManVS.db
{
	/// <summary>
	/// KmlColor is called here unqualified and is not defined in this class, so it is inherited.
	/// The only per-call state is the unit-of-measure field, which each Save call overwrites.
	/// </summary>
	public class KmlWriter : KmlXml
	{
        /// <summary>
        /// Unit-of-measure code stored at the start of Save and passed to
        /// PlaceMarkData.getDisplayUoMTxt whenever a property or pedigree value is written, so it
        /// has to be set before SavePlaceMarks runs.
        /// </summary>
        protected int m_nUnitOfMeasure;

		public KmlWriter()
		{
		}

        /// <summary>
        /// Turns text into a single-quoted JavaScript string literal for the balloon script.
        /// HtmlEncode runs first and turns &amp;, &lt;, &gt;, double quotes and apostrophes into
        /// entities, so an apostrophe cannot end the literal and the text stays text when the
        /// script puts it into innerHTML. For example O'Neil becomes 'O&amp;#39;Neil', and null
        /// becomes ''.
        /// </summary>
        private static string ToScriptText(string szText)
        {
            string sz = WebUtility.HtmlEncode(szText ?? "");
            // Backslashes are doubled before the other replacements so that the backslashes those
            // replacements add are not doubled again. U+2028 and U+2029 are escaped because
            // JavaScript source treats them as line terminators.
            sz = sz.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
            return "'" + sz + "'";
        }

		/// <summary>
		/// Returns true only when the whole document was written. Any exception, including one
		/// raised while creating the output file, is logged through App.e and becomes false. The
		/// unit of measure is stored first because the placemark writers read it from the field
		/// rather than from a parameter.
		/// </summary>
		public bool Save(string oOutFile, int nUnitOfMeasure, ProjectData oProject, List<PlaceMarkData> aData, ListHash<List<string>> oKmlFilesHash, ListHash<SearchReport> oReportHash, ListHash<JSONArray> oReportDetailsHash, bool bFreeMode, ListHash<string[]> oIconsFound)
        {
            try
            {
                m_nUnitOfMeasure = nUnitOfMeasure;

                XmlWriterSettings oSettings = new XmlWriterSettings();
                // XmlWriterSettings otherwise defaults to an encoding that emits the mark, so it
                // has to be replaced here.
                oSettings.Encoding = new UTF8Encoding(false);     // must use UTF-8 without BOM (Byte Order Mark)

                // The writer is disposed when the block ends, which flushes and closes the file,
                // and that also happens on the early return below.
                using (XmlWriter oWriter = XmlWriter.Create(oOutFile, oSettings))
                {
                    oWriter.WriteStartDocument();
                    oWriter.WriteStartElement("kml");
                    // The gx prefix declared here is the one the gx:labelVisibility elements in
                    // AddLineStyle and AddPolyStyle resolve against, since those are written with
                    // a null namespace.
                    oWriter.WriteAttributeString("xmlns", "gx", null, "http://www.google.com/kml/ext/2.2");
                    oWriter.WriteAttributeString("xmlns", "kml", null, "http://www.opengis.net/kml/2.2");
                    oWriter.WriteAttributeString("xmlns", "atom", null, "http://www.w3.org/2005/Atom");

                    oWriter.WriteStartElement("Document");

                    // SavePlaceMarks writes all Style elements and the placemark Folder directly
                    // inside Document.
                    if (!SavePlaceMarks(oWriter, oProject, aData, oKmlFilesHash, oReportHash, oReportDetailsHash, bFreeMode, oIconsFound))
                    { return false; }

                    // Closes Document and then kml. WriteEndDocument would also close anything
                    // still open.
                    oWriter.WriteEndElement();
                    oWriter.WriteEndElement();
                    oWriter.WriteEndDocument();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, so callers see only the false result.
                App.e("KmlWriter.Save", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the key that groups placemarks into one KML style: the table ID, an underscore
        /// and the style ID, followed by the System and Component property values when present. The
        /// style ID, System and Component each pass through PlaceMarkData.ToFieldName. For example,
        /// table T1 with style Pole and System Water gives T1_ followed by the field-name forms of
        /// Pole and Water. A placemark with neither property gets only the table and style parts.
        /// The result names the Style element and every styleUrl, and with _Ped appended it names
        /// the pedigree style.
        /// </summary>
        protected string GetStyleID(GeoStyle oStyle, PlaceMarkData oData)
        {
            string szID = oData.m_szTableID + "_";
            szID += PlaceMarkData.ToFieldName(oStyle.m_szID);

            // A missing value and an empty value are treated alike, so an empty System adds no
            // segment and no stray underscore.
            string szSys = oData.m_oProp.get("System");
            if ((szSys != null) && (szSys.Length > 0))
            { szID += "_" + PlaceMarkData.ToFieldName(szSys); }

            string szComp = oData.m_oProp.get("Component");
            if ((szComp != null) && (szComp.Length > 0))
            { szID += "_" + PlaceMarkData.ToFieldName(szComp); }

            return szID;
        }

        /// <summary>
        /// Finds the GeoStyle for a placemark among the styles of its table's source. It tries, in
        /// order, the placemark's own style name, then the component id and then the system id from
        /// m_oAwsProp. With no source or no match, a new GeoStyle named KML_DEFAULT is returned.
        /// SavePlaceMarks calls this in two passes for the same placemark, so the choice has to
        /// come out the same both times for the second pass to find the KmlStyle made in the first.
        /// </summary>
        protected GeoStyle GetGeoStyle(ProjectData oProject, PlaceMarkData oData)
        {
            GeoStyle oStyle = null;

            // Without a source for the table ID, no lookup is attempted and the default style is
            // used.
            GeoSource oSrc = oProject.getSource(oData.m_szTableID);
            if (oSrc != null)
            {
                // check for active style on the layer.
                if ((oData.m_szStyle != null) && (oData.m_szStyle.Length > 1))
                {
                    // The first character of m_szStyle is dropped before the lookup, which is why
                    // its length must exceed 1; a one-character value would leave an empty name. A
                    // stored value of five characters looks up its last four.
                    oStyle = oSrc.m_oStyles.get(oData.m_szStyle.Substring(1));
                }

                if ((oStyle == null) && (oData.m_oAwsProp != null))
                {
                    string szComponent = oData.m_oAwsProp.get("component id");
                    string szSystem = oData.m_oAwsProp.get("system id");

                    // The component id wins over the system id when both name a style on the
                    // source.
                    oStyle = oSrc.m_oStyles.get(szComponent);
                    if (oStyle == null)
                    { oStyle = oSrc.m_oStyles.get(szSystem); }
                }
            }

            if (oStyle == null)
            { oStyle = new GeoStyle("KML_DEFAULT"); }

            return oStyle;
        }

        /// <summary>
        /// Writes every Style element and then a single Folder of placemarks, in three passes over
        /// aData. All styles have to be complete before any is written, because the balloon
        /// template of a style lists every field seen on any placemark sharing it. Returns false as
        /// soon as a point style or a placemark fails to write, and on any exception.
        /// </summary>
        protected bool SavePlaceMarks(XmlWriter oWriter, ProjectData oProject, List<PlaceMarkData> aData, ListHash<List<string>> oKmlFilesHash, ListHash<SearchReport> oReportHash, ListHash<JSONArray> oReportDetailsHash, bool bFreeMode, ListHash<string[]> oIconsFound)
        {
            try
            {
                // establish unique styles based on style and/or system/component
                List<string> aStyleIDs = new List<string>();
                // oPointStyles serves only as a set of style IDs already written in the second
                // pass, for lines and polygons as well as points; its values are empty strings.
                // aStyleIDs, filled in that pass, holds exactly one ID per entry of aData, in the
                // same order.
                Dictionary<string, string> oPointStyles = new Dictionary<string, string>();
                // Maps each style ID, and each ID with _Ped appended, to the KmlStyle that
                // accumulates field names across placemarks.
                ListHash<KmlStyle> oKmlStyleHash = new ListHash<KmlStyle>();

                // First pass: create or reuse the KmlStyle for each placemark and widen its field
                // lists with this placemark's fields.
                for (int i = 0; i < aData.Count; i++)
                {
                    PlaceMarkData oData = aData[i];

                    GeoStyle oStyle = GetGeoStyle(oProject, oData);

                    // use style also for system/component to find actual style used in mapping
                    string szStyleID = GetStyleID(oStyle, oData);

                    KmlStyle oKmlStyle = null;
                    // Only the first placemark with a given ID creates the KmlStyle, so its
                    // GeoStyle and icon come from that placemark; later placemarks only add field
                    // names.
                    if (oKmlStyleHash.containsKey(szStyleID))
                    {
                        oKmlStyle = oKmlStyleHash.get(szStyleID);
                    }
                    else
                    {
                        oKmlStyle = new KmlStyle();
                        // Colours and widths of later placemarks with the same ID are never
                        // consulted; the first GeoStyle stands for the whole group.
                        oKmlStyle.m_oGeoStyle = oStyle;
                        oKmlStyle.m_szSrcStyleID = szStyleID;
                        oKmlStyleHash.put(szStyleID, oKmlStyle);

                        // this is the first time for this style, so add icon if defined.
                        if ((oStyle.m_szIconUrl != null) && (oStyle.m_szIconUrl.Length > 0))
                        {
                            string szExt = null;
                            string szBase64 = null;

                            // Only PNG and JPEG base64 data URIs are recognised. The prefix is cut
                            // off so the stored text is the bare base64 payload.
                            if (oStyle.m_szIconUrl.StartsWith("data:image/png;base64,"))
                            {
                                szExt = ".png";
                                szBase64 = oStyle.m_szIconUrl.Substring("data:image/png;base64,".Length);
                            }
                            else if (oStyle.m_szIconUrl.StartsWith("data:image/jpeg;base64,"))
                            {
                                szExt = ".jpg";
                                szBase64 = oStyle.m_szIconUrl.Substring("data:image/jpeg;base64,".Length);
                            }

                            if ((szExt != null) && (szBase64 != null))
                            {
                                // Each entry is keyed by style ID and holds the file name the
                                // Style will reference, such as T1_Pole.png for ID T1_Pole,
                                // together with the base64 data. No icon file is written here; the
                                // list reaches the caller only through the oIconsFound argument.
                                oIconsFound.put(szStyleID, new string[] { szStyleID + szExt, szBase64 });
                            }
                        }
                    }

                    // This runs for every placemark, not only the first of a style, because each
                    // one adds the field names it carries to the shared KmlStyle.
                    GetStyle(oKmlStyle, oProject, oData, oReportHash);

                    // if this is a line or area, get style for each of its points
                    if (oData.isLine() || oData.isPoly())
                    {
                        // The pedigree style for a line or polygon is keyed by the parent ID plus
                        // _Ped, so all vertices of all shapes with that ID share one style and one
                        // field list.
                        string szPedStyleID = szStyleID + "_Ped";

                        // Only the first coordinate list is used. For a polygon this loop also
                        // visits the closing point, which the third pass does not write as a
                        // placemark.
                        List<GeoPointEx> aPoints = oData.m_aGeoList[0];
                        for (int j = 0; j < aPoints.Count; j++)
                        {
                            // The lookup sits inside the loop but yields the same KmlStyle for
                            // every vertex; the first vertex creates it when it does not exist
                            // yet.
                            if (oKmlStyleHash.containsKey(szPedStyleID))
                            {
                                oKmlStyle = oKmlStyleHash.get(szPedStyleID);
                            }
                            else
                            {
                                oKmlStyle = new KmlStyle();
                                oKmlStyle.m_oGeoStyle = oStyle;
                                oKmlStyle.m_szSrcStyleID = szPedStyleID;
                                oKmlStyleHash.put(szPedStyleID, oKmlStyle);
                            }

                            GeoPointEx oPoint = aPoints[j];

                            // Vertices may carry different pedigree properties, so each one is
                            // merged into the shared pedigree field list.
                            GetPedigreeStyle(oKmlStyle, oProject, oData, oPoint);
                        }
                    }
                }

                // write the styles
                for (int i = 0; i < aData.Count; i++)
                {
                    // Second pass: write each distinct style once and record this placemark's ID
                    // in aStyleIDs for the third pass.
                    PlaceMarkData oData = aData[i];

                    // lookup style
                    GeoStyle oStyle = GetGeoStyle(oProject, oData);
                    string szStyleID = GetStyleID(oStyle, oData);

                    // The ID was created in the first pass from the same GetGeoStyle and
                    // GetStyleID calls, so this lookup finds the entry made there.
                    KmlStyle oKmlStyle = oKmlStyleHash.get(szStyleID);

                    if (oData.isPoint())
                    {
                        aStyleIDs.Add(szStyleID);
                        // Checking the written-set before writing keeps Style ids unique in the
                        // document, even when many placemarks share one.
                        if (!oPointStyles.ContainsKey(szStyleID))
                        {
                            if (!AddPointStyle(oWriter, oKmlStyle, oIconsFound))
                            { return false; }
                            oPointStyles[szStyleID] = "";
                        }
                    }
                    else if (oData.isLine())
                    {
                        aStyleIDs.Add(szStyleID);
                        if (!oPointStyles.ContainsKey(szStyleID))
                        {
                            AddLineStyle(oWriter, oKmlStyle);
                            oPointStyles[szStyleID] = "";
                        }

                        // Appending _Ped changes only the local ID. aStyleIDs already holds the
                        // parent ID, so the third pass rebuilds the pedigree ID itself.
                        szStyleID += "_Ped";
                        oKmlStyle = oKmlStyleHash.get(szStyleID);
                        if (!oPointStyles.ContainsKey(szStyleID))
                        {
                            AddPedigreePointStyle(oWriter, oKmlStyle);
                            oPointStyles[szStyleID] = "";
                        }
                    }
                    else
                    {
                        // Anything that is neither a point nor a line is written with a polygon
                        // style here, matching the polygon branch of AddPlaceMark.
                        aStyleIDs.Add(szStyleID);
                        if (!oPointStyles.ContainsKey(szStyleID))
                        {
                            AddPolyStyle(oWriter, oKmlStyle);
                            oPointStyles[szStyleID] = "";
                        }

                        szStyleID += "_Ped";
                        oKmlStyle = oKmlStyleHash.get(szStyleID);
                        if (!oPointStyles.ContainsKey(szStyleID))
                        {
                            AddPedigreePointStyle(oWriter, oKmlStyle);
                            oPointStyles[szStyleID] = "";
                        }
                    }
                }

                // now write place marks.
                oWriter.WriteStartElement("Folder");
                // All placemarks go into one Folder with a fixed name. It is written after every
                // Style, inside the same Document.
                oWriter.WriteStartElement("name");
                oWriter.WriteString("PointMan");
                oWriter.WriteEndElement();

                for (int i = 0; i < aData.Count; i++)
                {
                    PlaceMarkData oData = aData[i];
                    // aStyleIDs[i] lines up with aData[i] because the second pass added exactly
                    // one ID per placemark, in order.
                    string szStyleID = aStyleIDs[i];
                    KmlStyle oKmlStyle = oKmlStyleHash.get(szStyleID);

                    // A failed placemark stops the export; AddPlaceMark has already logged the
                    // exception.
                    if (!AddPlaceMark(oWriter, oData, oKmlStyle, oKmlFilesHash, oReportHash, oReportDetailsHash, bFreeMode))
                    { return false; }

                    // write pedigree place marks
                    if (!oData.isPoint())
                    {
                        List<GeoPointEx> aPoints = oData.m_aGeoList[0];

                        // A polygon stored as a closed ring of 5 points, 4 corners plus a repeat
                        // of the first, gets nMax of 4, so each corner gets one pedigree
                        // placemark. A line writes all of its points.
                        int nMax = aPoints.Count;
                        if (!oData.isLine()) // is a polygon, skip the closing point
                        {
                            nMax--;
                        }

                        string szPedStyleID = szStyleID + "_Ped";
                        KmlStyle oPedKmlStyle = oKmlStyleHash.get(szPedStyleID);

                        for (int j = 0; j < nMax; j++)
                        {
                            GeoPointEx oPoint = aPoints[j];

                            // Pedigree placemarks follow their parent directly inside the same
                            // Folder.
                            AddPedigreePlaceMark(oWriter, oPoint, oPedKmlStyle, bFreeMode);
                        }
                    }
                }

                // Closes the Folder; Save then closes Document and kml.
                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.SavePlaceMarks", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges one placemark's field names into its KmlStyle. Visible non-pedigree properties go
        /// to m_oProps, Files is added when the placemark has attachments, shown report columns go
        /// to m_oDetails, and visible pedigree properties go to m_oPedigree. A key is visible when
        /// neither the source's hidden list nor the project's per-placemark hidden list contains
        /// it. Keys already present are not added again, so each name appears once however many
        /// placemarks carry it. Exceptions are logged and swallowed, leaving whatever was merged so
        /// far.
        /// </summary>
        protected void GetStyle(KmlStyle oKmlStyle, ProjectData oProject, PlaceMarkData oData, ListHash<SearchReport> oReportHash)
        {
            try
            {
                // should be the same, but call just to make sure.
                ListHash<string> oSrcHide = oProject.getSource(oData.m_szTableID).m_oHiddenProps;

                ListHash<string> oProp = oData.m_oProp;
                ListHash<string> oPropHide = oProject.getHiddenPropHash(oData);
                ListHash<string> oPedigreeHash = oData.getPedigreeHash();

                // make sure already present properties are the same.
                oPropHide.put("Altitude", "");
                // Adding Altitude and SearchReportID to the hidden set keeps either from becoming
                // a property row. Altitude is listed under pedigree for points further down, and
                // the report ID is used instead to pick detail columns.
                oPropHide.put("SearchReportID", "");

                for (int i = 0; i < oProp.size(); i++)
                {
                    string szKey = oProp.getKey(i);

                    // Pedigree keys are kept out of m_oProps so that they appear only in the
                    // pedigree section of the balloon.
                    if (!oSrcHide.containsKey(szKey) && !oPropHide.containsKey(szKey) && 
                        !oPedigreeHash.containsKey(szKey) && !oKmlStyle.m_oProps.containsKey(szKey))
                    { 
                        oKmlStyle.m_oProps.put(szKey, szKey);
                    }
                }

                // Files is a made-up field; AddPlaceMark writes the attached file names, joined
                // with '; ', under this key.
                if (oData.m_oFileList != null && oData.m_oFileList.size() > 0)
                {
                    string szKey = "Files";
                    if (!oKmlStyle.m_oProps.containsKey(szKey))
                    {
                        oKmlStyle.m_oProps.put(szKey, szKey);
                    }
                }

                // The report ID comes from the SearchReportID property. When that is empty and
                // m_oAwsAttr is not empty, it comes from the component id instead. AddPlaceMark
                // repeats this same choice, so both methods pick the same report.
                string szReportID = oData.m_oProp.get("SearchReportID");
                if ((szReportID == null) || (szReportID.Length == 0))
                {
                    if ((oData.m_oAwsAttr != null) && (oData.m_oAwsAttr.size() > 0) && (oData.m_oAwsProp != null))
                    {
                        szReportID = oData.m_oAwsProp.get("component id");
                    }
                }

                if ((szReportID != null) && (szReportID.Length > 0))
                {
                    // Only columns whose display flag is DISPLAY_SHOW become detail fields. The
                    // column order here matches the index AddPlaceMark uses to read their values.
                    SearchReport oReport = oReportHash.get(szReportID);
                    for (int i = 0; i < oReport.m_aUpdate.size(); i++)
                    {
                        SearchReportUpdateColumn oCol = oReport.m_aUpdate.get(i);
                        string szColName = oCol.m_szName;
                        if ((oCol.m_nDisplay == SearchReportColumnBase.DISPLAY_SHOW) && !oKmlStyle.m_oDetails.containsKey(szColName))
                        {
                            oKmlStyle.m_oDetails.put(szColName, szColName);
                        }
                    }
                }

                // add possible pedigree fields, but only for now those already in place mark.
                for (int i = 0; i < oProp.size(); i++)
                {
                    string szKey = oProp.getKey(i);

                    // This is the same visibility test as above with the pedigree test reversed,
                    // so each visible key lands in exactly one of m_oProps and m_oPedigree.
                    if (!oSrcHide.containsKey(szKey) && !oPropHide.containsKey(szKey) && 
                        oPedigreeHash.containsKey(szKey) && !oKmlStyle.m_oPedigree.containsKey(szKey))
                    { 
                        oKmlStyle.m_oPedigree.put(szKey, szKey);
                    }
                }

                // make sure lat, lon and alt exist (they are not really in the hash)
                if (oData.isPoint())
                {
                    // AddPlaceMark writes a point's coordinates as Latitude, Longitude and
                    // Altitude data, so listing them here gives them rows in the pedigree section.
                    if (!oKmlStyle.m_oPedigree.containsKey("Latitude"))
                    { oKmlStyle.m_oPedigree.put("Latitude", "Latitude"); }

                    if (!oKmlStyle.m_oPedigree.containsKey("Longitude"))
                    { oKmlStyle.m_oPedigree.put("Longitude", "Longitude"); }

                    if (!oKmlStyle.m_oPedigree.containsKey("Altitude"))
                    { oKmlStyle.m_oPedigree.put("Altitude", "Altitude"); }
                }
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.GetStyle", ex);
            }
        }

        /// <summary>
        /// Merges one vertex's pedigree properties into the shared _Ped style. Keys on a
        /// GeoPointPedigree are converted with PlaceMarkData.ToPropName for the hidden and pedigree
        /// tests, and m_oPedigree maps each raw key to its converted name. A vertex that is a plain
        /// GeoPointEx contributes only the three coordinate fields. Exceptions are logged and
        /// swallowed.
        /// </summary>
        protected void GetPedigreeStyle(KmlStyle oKmlStyle, ProjectData oProject, PlaceMarkData oData, GeoPointEx p)
        {
            try
            {
                // should be the same, but call just to make sure.
                ListHash<string> oSrcHide = oProject.getSource(oData.m_szTableID).m_oHiddenProps;

                ListHash<string> oPropHide = oProject.getHiddenPropHash(oData);
                ListHash<string> oPedigreeHash = oData.getPedigreeHash();

                // make sure already present properties are the same.
                oPropHide.put("Altitude", "");

                // pedigree is JSON style and here, not hash or vector.
                GeoPointPedigree oPedigree = p as GeoPointPedigree;
                if (oPedigree != null)
                {
                    if (oPedigree.m_oProperties != null)
                    {
                        for (int i = 0; i < oPedigree.m_oProperties.size(); i++)
                        {
                            string szKey = oPedigree.m_oProperties.getKey(i);
                            // Keys are stored raw because AddPedigreePlaceMark names its Data
                            // elements with the raw key, and the balloon placeholders must match
                            // those names. GetPedigreeBalloon converts again only for the visible
                            // label.
                            string szPedigreeKey = PlaceMarkData.ToPropName(szKey);

                            // The pedigree hash test lists only the keys the placemark treats as
                            // pedigree fields, even when the vertex carries more.
                            if (!oSrcHide.containsKey(szPedigreeKey) && !oPropHide.containsKey(szPedigreeKey) 
                                && oPedigreeHash.containsKey(szPedigreeKey) && !oKmlStyle.m_oPedigree.containsKey(szKey))
                            { 
                                oKmlStyle.m_oPedigree.put(szKey, szPedigreeKey);
                            }
                        }
                    }
                }

                // make sure lat, lon and alt exist (they are not really in the hash)
                if (!oKmlStyle.m_oPedigree.containsKey("Latitude"))
                { oKmlStyle.m_oPedigree.put("Latitude", "Latitude"); }

                // These entries, together with Latitude above, are added whether or not the vertex
                // had a pedigree object, since AddPedigreePlaceMark writes all three for every
                // vertex.
                if (!oKmlStyle.m_oPedigree.containsKey("Longitude"))
                { oKmlStyle.m_oPedigree.put("Longitude", "Longitude"); }

                if (!oKmlStyle.m_oPedigree.containsKey("Altitude"))
                { oKmlStyle.m_oPedigree.put("Altitude", "Altitude"); }
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.GetPedigreeStyle", ex);
            }
        }

        /// <summary>
        /// Builds the HTML balloon template for a point, line or polygon style. KML replaces each
        /// $[field] in the template with the placemark's ExtendedData value of that name, and
        /// $[name] with its name. The hidden divs therefore hold one placeholder per listed field,
        /// and the script reads them back into arrays that pair with the name arrays by position.
        /// Names and placeholders of a section come from the same loop over the same ListHash,
        /// which keeps index i aligned. Returns an empty string if building fails.
        /// </summary>
        protected string GetBalloon(KmlStyle oKmlStyle)
        {
            try
            {   // start with standard stuff
                // The empty oData table and oImages div are filled by the script appended below.
                string html = "<html>\n" +
                    "<body margin=\"0\">\n" +
                    "<b><font color=\"#000000\" size=\"+2\">$[name]</font></b>\n" +
                    "<br/><br/>\n" +
                    "<table id=\"oData\" width=\"610\" cellspacing=\"0\" cellpadding=\"2\"></table>\n" +
                    "<br/><br/>\n" +
                    "<div id=\"oImages\" width=\"610\">&nbsp;\n" +
                    "</div>\n";

                // now add field names.
                string szPropNames = "";
                // These containers are hidden from the user; the viewer fills their placeholders
                // and the script copies their contents into the visible table.
                string szPropHtml = "<div id=\"oThePropData\" style=\"display: none\">";

                string szDetailNames = "";
                string szDetailHtml = "<div id=\"oTheDetailData\" style=\"display: none\">";

                string szPedNames = "";
                string szPedHtml = "<div id=\"oThePedData\" style=\"display: none\">";

                int n = 0;
                for (int i = 0; i < oKmlStyle.m_oProps.size(); i++)
                {
                    string key = oKmlStyle.m_oProps.getKey(i);
                    // n decides whether a comma comes first, so keys A and B give 'A','B' inside
                    // the script's array literal.
                    if (n > 0)
                    { szPropNames += ","; }

                    // The label goes through ToScriptText, but the placeholder key on the next
                    // line is used as it stands, because it must match the Data name exactly.
                    szPropNames += ToScriptText(key);

                    szPropHtml += "<div>$[" + key + "]</div>";

                    n++;
                }
                szPropHtml += "</div>\n";

                n = 0;
                for (int i = 0; i < oKmlStyle.m_oDetails.size(); i++)
                {
                    string key = oKmlStyle.m_oDetails.getKey(i);
                    if (n > 0)
                    { szDetailNames += ","; }

                    szDetailNames += ToScriptText(key);

                    szDetailHtml += "<div>$[" + key + "]</div>";

                    n++;
                }
                szDetailHtml += "</div>\n";

                n = 0;
                for (int i = 0; i < oKmlStyle.m_oPedigree.size(); i++)
                {
                    string key = oKmlStyle.m_oPedigree.getKey(i);
                    if (n > 0)
                    { szPedNames += ","; }

                    szPedNames += ToScriptText(key);

                    szPedHtml += "<div>$[" + key + "]</div>";

                    n++;
                }
                // In the script below, aImgFiles is built by splicing the placemark's KmlFiles
                // value straight into an array literal. That is why AddPlaceMark writes that value
                // as comma-separated ToScriptText literals; an empty value gives an empty array
                // and no images. Each image is loaded from a files folder relative to the KML, 600
                // pixels wide.
                szPedHtml += "</div>\n";

                // The three hidden containers come before the script, so they exist when it runs.
                // The script skips property and pedigree rows whose value is empty. Once the
                // details container has any child, it prints a detail row for every shown column,
                // empty or not.
                html += (szPropHtml + szDetailHtml + szPedHtml);

                // now write JavaScript to parse and put into table.
                html += "<script>\n" +

                    "\tvar aPropNames = [" + szPropNames + "];\n" +
                    "\tvar aPropFields = [];\n" +
                    "\tvar aDetailNames = [" + szDetailNames + "];\n" +
                    "\tvar aDetailFields = [];\n" +
                    "\tvar aPedNames = [" + szPedNames + "];\n" +
                    "\tvar aPedFields = [];\n" +
                    "\tvar aImgFiles = [$[KmlFiles]];\n" +

                    "\t\n" +

                    "\tvar oTheData = document.getElementById(\"oThePropData\");\n" +
                    "\tfor (var i = 0; i < oTheData.children.length; i++)\n" +
                    "\t{ aPropFields.push(oTheData.children[i].innerHTML); }\n" +

                    "\t\n" +

                    "\toTheData = document.getElementById(\"oTheDetailData\");\n" +
                    "\tfor (var i = 0; i < oTheData.children.length; i++)\n" +
                    "\t{ aDetailFields.push(oTheData.children[i].innerHTML); }\n" +

                    "\t\n" +

                    "\toTheData = document.getElementById(\"oThePedData\");\n" +
                    "\tfor (var i = 0; i < oTheData.children.length; i++)\n" +
                    "\t{ aPedFields.push(oTheData.children[i].innerHTML); }\n" +

                    "\t\n" +

                    "\tvar sz = '';\n" +
                    "\tvar oData = document.getElementById(\"oData\");\n" +
                    "\tvar oImages = document.getElementById(\"oImages\");\n" +

                    "\n" +

                    "\tsz += '<tr><td style=\"padding-left:5px;padding-top:10px;padding-bottom:10px;background-color:#F2F3F2\" colspan=\"2\"><b><font color=\"#000000\" size=\"+1\">Properties</font></b></td></tr>';\n" +
                    "\tfor (var i = 0; i < aPropNames.length; i++)\n" +
                    "\t{\n" +
                    "\t\tif (aPropFields[i].length > 0)\n" +
                    "\t\t{ sz += '<tr><td style=\"width:25%;padding-left:5px;\">' + aPropNames[i] + ':</td><td>' + aPropFields[i] + '</td></tr>\\n'; }\n" +
                    "\t}\n" +

                    "\n" +

                    "if (aDetailFields.length > 0)\n" +
                    "{\n" +
                    "\tsz += '<tr><td>&nbsp;</td></tr>';\n" +
                    "\tsz += '<tr><td style=\"padding-left:5px;padding-top:10px;padding-bottom:10px;background-color:#F2F3F2\" colspan=\"2\"><b><font color=\"#000000\" size=\"+1\">Details</font></b></td></tr>';\n" +
                    "\tfor (var i = 0; i < aDetailNames.length; i++)\n" +
                    "\t{\n" +
                    "\t\tsz += '<tr><td style=\"width:25%;padding-left:5px;\">' + aDetailNames[i] + ':</td><td>' + aDetailFields[i] + '</td></tr>\\n'; \n" +
                    "\t}\n" +
                    "}\n\n" +

                    "\tsz += '<tr><td>&nbsp;</td></tr>';\n" +
                    "\tsz += '<tr><td style=\"padding-left:5px;padding-top:10px;padding-bottom:10px;background-color:#F2F3F2\" colspan=\"2\"><b><font color=\"#000000\" size=\"+1\">Pedigree</font></b></td></tr>';\n" +
                    "\tfor (var i = 0; i < aPedNames.length; i++)\n" +
                    "\t{\n" +
                    "\t\tif (aPedFields[i].length > 0)\n" +
                    "\t\t{ sz += '<tr><td style=\"width:25%;padding-left:5px;\">' + aPedNames[i] + ':</td><td>' + aPedFields[i] + '</td></tr>\\n'; }\n" +
                    "\t}\n" +

                    "\n" +

                    "\toData.innerHTML = sz;\n" +

                    "\n" +

                    "\tsz = '';\n" +
                    "\tfor (var i = 0; i < aImgFiles.length; i++)\n" +
                    "\t{\n" +
                    "\t\tsz += '<img src=\"files/' + aImgFiles[i] + '\" width=\"600\"></img><br/><br/>\\n';\n" +
                    "\t}\n\n" +

                    "\toImages.innerHTML = sz;\n" +

                    "</script>\n" +
                    "</body>\n" +
                    "</html>";

                return html;
            }
            catch (Exception ex)
            {
                // On failure the caller still writes a CDATA balloon, only an empty one.
                App.e("KmlWriter.GetBalloon", ex);
            }

            return "";
        }

        /// <summary>
        /// Builds the smaller balloon for vertex placemarks: only a Pedigree table, with no
        /// properties, details or images. Labels use PlaceMarkData.ToPropName of each stored key,
        /// while placeholders use the stored raw key, which is the name AddPedigreePlaceMark gives
        /// the matching Data element.
        /// </summary>
        protected string GetPedigreeBalloon(KmlStyle oKmlStyle)
        {
            try
            {   // start with standard stuff
                string html = "<html>\n" +
                    "<body margin=\"0\">\n" +
                    "<b><font color=\"#000000\" size=\"+2\">$[name]</font></b>\n" +
                    "<br/><br/>\n" +
                    "<table id=\"oData\" width=\"610\" cellspacing=\"0\" cellpadding=\"2\"></table>\n" +
                    "<br/><br/>\n" +
                    "<div id=\"oImages\" width=\"610\">&nbsp;\n" +
                    "</div>\n";

                // now add field names.
                string szPropNames = "";
                // A single hidden container is enough, and it keeps the oThePedData id that the
                // script looks up.
                string szPropHtml = "<div id=\"oThePedData\" style=\"display: none\">";

                int n = 0;
                for (int i = 0; i < oKmlStyle.m_oPedigree.size(); i++)
                {
                    string srcKey = oKmlStyle.m_oPedigree.getKey(i);
                    string key = PlaceMarkData.ToPropName(srcKey);
                    if (n > 0)
                    { szPropNames += ","; }

                    szPropNames += ToScriptText(key);

                    szPropHtml += "<div>$[" + srcKey + "]</div>";

                    n++;
                }
                szPropHtml += "</div>\n";

                html += (szPropHtml);

                // now write JavaScript to parse and put into table.
                html += "<script>\n" +

                    "\tvar aPedNames = [" + szPropNames + "];\n" +
                    "\tvar aPedFields = [];\n" +

                    "\t\n" +

                    "\tvar oTheData = document.getElementById(\"oThePedData\");\n" +
                    "\tfor (var i = 0; i < oTheData.children.length; i++)\n" +
                    "\t{ aPedFields.push(oTheData.children[i].innerHTML); }\n" +

                    "\t\n" +

                    "\tvar sz = '';\n" +
                    "\tvar oData = document.getElementById(\"oData\");\n" +

                    "\n" +

                    "\tsz += '<tr><td style=\"padding-left:5px;padding-top:10px;padding-bottom:10px;background-color:#F2F3F2\" colspan=\"2\"><b><font color=\"#000000\" size=\"+1\">Pedigree</font></b></td></tr>';\n" +
                    "\tfor (var i = 0; i < aPedNames.length; i++)\n" +
                    "\t{\n" +
                    "\t\tif (aPedFields[i].length > 0)\n" +
                    "\t\t{ sz += '<tr><td style=\"width:25%;padding-left:5px;\">' + aPedNames[i] + ':</td><td>' + aPedFields[i] + '</td></tr>\\n'; }\n" +
                    "\t}\n" +

                    "\n" +

                    "\toData.innerHTML = sz;\n" +

                    "</script>\n" +
                    "</body>\n" +
                    "</html>";

                return html;
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.GetBalloon", ex);
            }

            return "";
        }

        /// <summary>
        /// Writes one point Style whose id equals the style ID. It hides the labels, uses either
        /// the extracted custom image or the default placemark.png tinted with the point fill
        /// colour, and adds the balloon from GetBalloon. Returns false, after logging, if any write
        /// throws.
        /// </summary>
        protected bool AddPointStyle(XmlWriter oWriter, KmlStyle oKmlStyle, ListHash<string[]> oIconsFound)
        {
            try
            {
                // A non-empty icon URL that is neither PNG nor JPEG base64 never got an
                // oIconsFound entry, so such a style uses the default placemark icon.
                bool bUseCustomIcon = ((oKmlStyle.m_oGeoStyle.m_szIconUrl != null) && (oKmlStyle.m_oGeoStyle.m_szIconUrl.Length > 0) && oIconsFound.containsKey(oKmlStyle.m_szSrcStyleID));

                // Placemarks refer to this style as # plus the same ID, so the two strings must be
                // identical.
                oWriter.WriteStartElement("Style");
                oWriter.WriteAttributeString("id", oKmlStyle.m_szSrcStyleID);

                // hide the labels
                oWriter.WriteStartElement("LabelStyle");
                oWriter.WriteStartElement("scale");
                oWriter.WriteString("0");
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("IconStyle");

                // The colour element is left out for a custom icon so its own colours are not
                // tinted.
                if (!bUseCustomIcon)
                {
                    oWriter.WriteStartElement("color");
                    oWriter.WriteString(KmlColor(oKmlStyle.m_oGeoStyle.m_nPointFillColor));
                    oWriter.WriteEndElement();
                }

                // hotSpot sets the icon's anchor point in pixels; KML measures pixel units from
                // the icon's lower-left corner.
                oWriter.WriteStartElement("hotSpot");
                oWriter.WriteAttributeString("x", "16");
                oWriter.WriteAttributeString("y", "1");
                oWriter.WriteAttributeString("xunits", "pixels");
                oWriter.WriteAttributeString("yunits", "pixels");
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("Icon");
                oWriter.WriteStartElement("href");

                if (bUseCustomIcon)
                {
                    // Index 0 of the entry is the file name built in SavePlaceMarks, a relative
                    // path that resolves against the KML's location.
                    oWriter.WriteString(oIconsFound.get(oKmlStyle.m_szSrcStyleID)[0]);
                }
                else
                {
                    // The default icon is a relative file name shared by every point style without
                    // a custom image.
                    oWriter.WriteString("placemark.png");
                }

                oWriter.WriteEndElement();
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("BalloonStyle");
                oWriter.WriteStartElement("text");
                string szBalloon = GetBalloon(oKmlStyle);
                // CDATA keeps the HTML and script unescaped. XmlWriter raises an exception if the
                // text holds the CDATA end sequence, and the catch below then turns that into
                // false.
                oWriter.WriteCData(szBalloon);
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.AddPointStyle", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the style shared by vertex placemarks. It has the same layout as a default point
        /// style but always uses placemark.png, drawn at half scale and tinted from the parent's
        /// point fill colour with 170 as the second KmlColor argument, and it uses the
        /// pedigree-only balloon.
        /// </summary>
        protected bool AddPedigreePointStyle(XmlWriter oWriter, KmlStyle oKmlStyle)
        {
            try
            {
                oWriter.WriteStartElement("Style");
                oWriter.WriteAttributeString("id", oKmlStyle.m_szSrcStyleID);

                // hide the labels
                oWriter.WriteStartElement("LabelStyle");
                oWriter.WriteStartElement("scale");
                oWriter.WriteString("0");
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("IconStyle");

                oWriter.WriteStartElement("scale");
                oWriter.WriteString("0.5");
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("color");
                oWriter.WriteString(KmlColor(oKmlStyle.m_oGeoStyle.m_nPointFillColor, 170));
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("hotSpot");
                oWriter.WriteAttributeString("x", "16");
                oWriter.WriteAttributeString("y", "1");
                oWriter.WriteAttributeString("xunits", "pixels");
                oWriter.WriteAttributeString("yunits", "pixels");
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("Icon");
                oWriter.WriteStartElement("href");

                oWriter.WriteString("placemark.png");
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();

                oWriter.WriteStartElement("BalloonStyle");
                oWriter.WriteStartElement("text");
                string szBalloon = GetPedigreeBalloon(oKmlStyle);
                oWriter.WriteCData(szBalloon);
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.AddPointStyle", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a line Style with stroke colour and width from the GeoStyle, gx:labelVisibility 0
        /// so the name is not drawn along the line, and the full balloon.
        /// </summary>
        protected bool AddLineStyle(XmlWriter oWriter, KmlStyle oKmlStyle)
        {
            try
            {
                oWriter.WriteStartElement("Style");
                oWriter.WriteAttributeString("id", oKmlStyle.m_szSrcStyleID);

                oWriter.WriteStartElement("LineStyle");

                oWriter.WriteStartElement("color");
                oWriter.WriteString(KmlColor(oKmlStyle.m_oGeoStyle.m_nLineStrokeColor));
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("width");
                oWriter.WriteString("" + oKmlStyle.m_oGeoStyle.m_nLineStrokeWidth);
                oWriter.WriteEndElement();

                // Given prefix gx and a null namespace, XmlWriter looks gx up in scope and finds
                // the declaration Save placed on the kml root; without that declaration this call
                // throws.
                oWriter.WriteStartElement("gx", "labelVisibility", null);
                oWriter.WriteString("0");
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();


                oWriter.WriteStartElement("BalloonStyle");
                oWriter.WriteStartElement("text");
                string szBalloon = GetBalloon(oKmlStyle);
                oWriter.WriteCData(szBalloon);
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.AddLineStyle", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a polygon Style made of an outline LineStyle, a filled PolyStyle and the full
        /// balloon.
        /// </summary>
        protected bool AddPolyStyle(XmlWriter oWriter, KmlStyle oKmlStyle)
        {
            try
            {
                oWriter.WriteStartElement("Style");
                oWriter.WriteAttributeString("id", oKmlStyle.m_szSrcStyleID);

                oWriter.WriteStartElement("LineStyle");

                oWriter.WriteStartElement("color");
                oWriter.WriteString(KmlColor(oKmlStyle.m_oGeoStyle.m_nPolyStrokeColor));
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("width");
                // The outline is drawn one unit wider than the stored polygon stroke width, so a
                // stored width of 2 is written as 3.
                oWriter.WriteString("" + (oKmlStyle.m_oGeoStyle.m_nPolyStrokeWidth + 1));
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("gx", "labelVisibility", null);
                oWriter.WriteString("0");
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();


                oWriter.WriteStartElement("PolyStyle");

                oWriter.WriteStartElement("color");
                oWriter.WriteString(KmlColor(oKmlStyle.m_oGeoStyle.m_nPolyFillColor));
                oWriter.WriteEndElement();

                // turn this on to fill
                oWriter.WriteStartElement("fill");
                oWriter.WriteString("1");
                oWriter.WriteEndElement();

                // outline 1 makes the LineStyle above draw the border in addition to the fill.
                oWriter.WriteStartElement("outline");
                oWriter.WriteString("1");
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();


                oWriter.WriteStartElement("BalloonStyle");
                oWriter.WriteStartElement("text");
                string szBalloon = GetBalloon(oKmlStyle);
                oWriter.WriteCData(szBalloon);
                oWriter.WriteEndElement();
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.AddPolyStyle", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one KML Data element named szKey whose value is szValue. WriteString escapes
        /// markup characters, so values containing &lt; or &amp; stay text. This name is what a
        /// $[szKey] placeholder in the balloon picks up.
        /// </summary>
        protected void AddExtendedData(XmlWriter oWriter, string szKey, string szValue)
        {
            oWriter.WriteStartElement("Data");
            oWriter.WriteAttributeString("name", szKey);

            oWriter.WriteStartElement("value");
            oWriter.WriteString(szValue);
            oWriter.WriteEndElement();

            oWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one Placemark for a point, line or polygon: a display name, a styleUrl pointing
        /// at its Style, ExtendedData and the geometry. ExtendedData holds the placemark's own
        /// properties, Files, coordinates, KmlFiles and shown report details. It then adds an empty
        /// entry for every other field the style lists, so every placeholder in the shared balloon
        /// has a value. Returns false after logging if any step throws.
        /// </summary>
        protected bool AddPlaceMark(XmlWriter oWriter, PlaceMarkData oData, KmlStyle oKmlStyle, ListHash<List<string>> oKmlFilesHash, ListHash<SearchReport> oReportHash, ListHash<JSONArray> oReportDetailsHash, bool bFreeMode)
        {
            try
            {
                oWriter.WriteStartElement("Placemark");

                oWriter.WriteStartElement("name");
                string szName = oData.m_szName;
                // The name falls back from m_szName to the Type property, then to a generic label
                // chosen by geometry. An empty value counts as missing at each step.
                if ((szName == null) || (szName.Length == 0))
                {
                    szName = oData.m_oProp.get("Type");
                }

                if ((szName == null) || (szName.Length == 0))
                {
                    if (oData.isPoint())
                    { szName = "Place Mark Point"; }
                    else if (oData.isLine())
                    { szName = "Place Mark Line"; }
                    else
                    { szName = "Place Mark Area"; }
                }

                oWriter.WriteString(szName);
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("styleUrl");
                // The leading # makes this a reference to the Style element with that id in the
                // same document.
                oWriter.WriteString("#" + oKmlStyle.m_szSrcStyleID);
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("ExtendedData");

                // Records the names written so far, so the fill-in loops below do not emit a
                // second, empty Data with the same name.
                ListHash<string> oWroteHash = new ListHash<string>();

                // write the place mark properties, the remaining style props are written as "" further down
                ListHash<string> oHash = oData.getPedigreeHash();
                for (int i = 0; i < oData.m_oProp.size(); i++)
                {
                    string szKey = oData.m_oProp.getKey(i);
                    string szVal = oData.m_oProp.get(szKey);

                    // Each value is converted for display with the unit of measure stored by Save
                    // before the free-mode test looks at it.
                    szVal = PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szKey, szVal);

                    // change fields just to show it was loaded in demo
                    if (bFreeMode && oHash.containsKey(szKey) && !szVal.Equals("") &&
                        !szKey.Equals("User") && !szKey.Equals("Version") &&
                        !szKey.Equals("Created") && !szKey.Equals("Device") &&
                        !szKey.Equals("Rcvr Type") &&
                        !szKey.Equals("Longitude") && !szKey.Equals("Latitude"))
                    { szVal = "Upgrade to PointMan Plus"; }

                    oWroteHash.put(szKey, szKey);

                    AddExtendedData(oWriter, szKey, szVal);
                }

                // Attached file names are joined with '; ', so a.jpg and b.jpg give a.jpg; b.jpg.
                if (oData.m_oFileList != null && oData.m_oFileList.size() > 0)
                {
                    string szKey = "Files";
                    string szVal = "";
                    for (int i = 0; i < oData.m_oFileList.size(); i++)
                    {
                        if (i > 0)
                        { szVal += "; "; }
                        szVal += oData.m_oFileList.get(i).m_szFileName;
                    }
                    oWroteHash.put(szKey, szKey);

                    AddExtendedData(oWriter, szKey, szVal);
                }

                if (oData.isPoint())
                {
                    // A point's coordinate is the first entry of its first list.
                    GeoPointEx p = oData.m_aGeoList[0][0];
                    double Lon = p.getLon();
                    double Lat = p.getLat();

                    oWroteHash.put("Latitude", "Latitude");
                    oWroteHash.put("Longitude", "Longitude");

                    // writes last, so will overwrite existing.
                    AddExtendedData(oWriter, "Latitude", Lat.ToString() ?? "");
                    AddExtendedData(oWriter, "Longitude", Lon.ToString() ?? "");

                    // An empty Altitude is written only when the properties had none, so the
                    // pedigree row GetStyle listed always has a Data element.
                    if (!oData.m_oProp.containsKey("Altitude"))
                    {
                        oWroteHash.put("Altitude", "Altitude");
                        AddExtendedData(oWriter, "Altitude", "");
                    }

                    // For a point, KmlFiles lists the oKmlFilesHash entries for its placemark ID
                    // as comma-separated script literals, such as 'a.jpg','b.jpg', which the
                    // balloon script places inside an array literal. Without an entry the value is
                    // empty.
                    string szKmlFiles = "";
                    if (oKmlFilesHash.containsKey(oData.m_szPlaceMarkID))
                    {
                        var aFiles = oKmlFilesHash.get(oData.m_szPlaceMarkID);
                        for (int i = 0; i < aFiles.Count; i++)
                        {
                            if (i > 0)
                            { szKmlFiles += ","; }

                            szKmlFiles += ToScriptText(aFiles[i]);
                        }
                    }
                    AddExtendedData(oWriter, "KmlFiles", szKmlFiles);
                }
                else
                {
                    // Lines and polygons always get an empty KmlFiles, so their balloons show no
                    // images.
                    AddExtendedData(oWriter, "KmlFiles", "");
                }

                // get detailed JSON if defined
                ListHash<string> oWroteDetailsHash = new ListHash<string>();
                // The report is picked exactly as GetStyle picks it, so the detail columns written
                // here are the ones that style listed.
                string szReportID = oData.m_oProp.get("SearchReportID");
                if ((szReportID == null) || (szReportID.Length == 0))
                {
                    if ((oData.m_oAwsAttr != null) && (oData.m_oAwsAttr.size() > 0) && (oData.m_oAwsProp != null))
                    {
                        szReportID = oData.m_oAwsProp.get("component id");
                    }
                }

                if ((szReportID != null) && (szReportID.Length > 0))
                {
                    SearchReport oReport = oReportHash.get(szReportID);
                    // The detail JSON array for this placemark is read by position: value i
                    // belongs to the i-th update column of the report.
                    JSONArray oReportDetail = oReportDetailsHash.get(oData.m_szPlaceMarkID);
                    for (int i = 0; i < oReport.m_aUpdate.size(); i++)
                    {
                        SearchReportUpdateColumn oCol = oReport.m_aUpdate.get(i);
                        string szColName = oCol.m_szName;
                        // The value is read before the display check, so hidden columns still use
                        // up their index and later values stay aligned with their columns.
                        string szValue = JsonUtils.getString(oReportDetail, i);
                        if (oCol.m_nDisplay == SearchReportColumnBase.DISPLAY_SHOW)
                        {
                            // For picklist-search columns, the text after the first ^ is kept when
                            // ^ is not the first character. 12^Oak gives Oak, while ^Oak and Oak
                            // stay as they are.
                            if (oCol.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH)
                            {
                                int nIndex = szValue.IndexOf('^');
                                if (nIndex > 0)
                                { szValue = szValue.Substring(nIndex+1); }
                            }

                            oWroteDetailsHash.put(szColName, szColName);

                            AddExtendedData(oWriter, szColName, szValue);
                        }
                    }
                }

                // write all the rest that need empty fields
                for (int i = 0; i < oKmlStyle.m_oProps.size(); i++)
                {
                    // Fields that other placemarks of this style carry but this one lacks get
                    // empty values. The balloon script skips empty property and pedigree rows, so
                    // these do not show.
                    string szKey = oKmlStyle.m_oProps.getKey(i);

                    if (!oWroteHash.containsKey(szKey))
                    { AddExtendedData(oWriter, szKey, ""); }
                }

                for (int i = 0; i < oKmlStyle.m_oPedigree.size(); i++)
                {
                    string szKey = oKmlStyle.m_oPedigree.getKey(i);

                    if (!oWroteHash.containsKey(szKey))
                    { AddExtendedData(oWriter, szKey, ""); }
                }

                for (int i = 0; i < oKmlStyle.m_oDetails.size(); i++)
                {
                    string szKey = oKmlStyle.m_oDetails.getKey(i);

                    // Details use their own written-set, so a detail column that shares a name
                    // with a property is still written here.
                    if (!oWroteDetailsHash.containsKey(szKey))
                    { AddExtendedData(oWriter, szKey, ""); }
                }

                // Closes ExtendedData; the geometry follows as a sibling inside Placemark.
                oWriter.WriteEndElement();

                // Points are clamped to the ground with no extrusion, so altitude plays no part in
                // drawing.
                if (oData.isPoint())
                {
                    oWriter.WriteStartElement("Point");

                    oWriter.WriteStartElement("extrude");
                    oWriter.WriteString("0");
                    oWriter.WriteEndElement();

                    oWriter.WriteStartElement("altitudeMode");
                    oWriter.WriteString("clampToGround");
                    oWriter.WriteEndElement();

                    oWriter.WriteStartElement("coordinates");
                    AddCoordinates(oWriter, oData);
                    oWriter.WriteEndElement();

                    oWriter.WriteEndElement();
                }
                else if (oData.isLine())
                {
                    // The line sits inside MultiGeometry, and tessellate 1 lets it follow the
                    // ground surface.
                    oWriter.WriteStartElement("MultiGeometry");
                    oWriter.WriteStartElement("LineString");

                    oWriter.WriteStartElement("tessellate");
                    oWriter.WriteString("1");
                    oWriter.WriteEndElement();

                    oWriter.WriteStartElement("coordinates");
                    AddCoordinates(oWriter, oData);
                    oWriter.WriteEndElement();

                    oWriter.WriteEndElement();
                    oWriter.WriteEndElement();
                }
                else
                {
                    // Polygons get only an outer boundary, built from the first coordinate list by
                    // AddCoordinates.
                    oWriter.WriteStartElement("Polygon");

                    oWriter.WriteStartElement("extrude");
                    oWriter.WriteString("0");
                    oWriter.WriteEndElement();

                    oWriter.WriteStartElement("altitudeMode");
                    oWriter.WriteString("clampToGround");
                    oWriter.WriteEndElement();

                    oWriter.WriteStartElement("outerBoundaryIs");
                    oWriter.WriteStartElement("LinearRing");

                    oWriter.WriteStartElement("coordinates");
                    AddCoordinates(oWriter, oData);
                    oWriter.WriteEndElement();

                    oWriter.WriteEndElement();
                    oWriter.WriteEndElement();
                    oWriter.WriteEndElement();
                }

                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.AddPlaceMark", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one vertex of a line or polygon as a point Placemark named Pedigree that uses the
        /// shared _Ped style. Its ExtendedData holds the vertex's pedigree properties under their
        /// raw keys, then Latitude and Longitude, an empty Altitude unless the vertex has one, and
        /// empty entries for any other listed field.
        /// </summary>
        protected bool AddPedigreePlaceMark(XmlWriter oWriter, GeoPointEx p, KmlStyle oKmlStyle, bool bFreeMode)
        {
            try
            {
                oWriter.WriteStartElement("Placemark");

                oWriter.WriteStartElement("name");
                string szName = "Pedigree";
                oWriter.WriteString(szName);
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("styleUrl");
                oWriter.WriteString("#" + oKmlStyle.m_szSrcStyleID);
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("ExtendedData");

                ListHash<string> oWroteHash = new ListHash<string>();

                bool bNoAlt = true;

                // A vertex that is a plain GeoPointEx has no properties, so only its coordinates
                // and the fill-in fields are written.
                GeoPointPedigree pedigree = p as GeoPointPedigree;
                if (pedigree != null)
                {
                    if (pedigree.m_oProperties != null)
                    {
                        for (int i = 0; i < pedigree.m_oProperties.size(); i++)
                        {
                            string szKey = pedigree.m_oProperties.getKey(i);
                            string szVal = pedigree.m_oProperties.get(szKey);
                            string szFixedKey = PlaceMarkData.ToPropName(szKey);

                            // Unit conversion and the free-mode test use the converted key, while
                            // the Data name keeps the raw key that the pedigree balloon's
                            // placeholders expect.
                            szVal = PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szFixedKey, szVal);

                            // An empty Direction is not written here. If the style lists
                            // Direction, the fill-in loop below still adds it with an empty value.
                            if (szKey.Equals("Direction") && (szVal.Length == 0))
                            { continue; }

                            // change fields just to show it was loaded in demo
                            if (bFreeMode &&
                                !szFixedKey.Equals("Version") &&
                                !szFixedKey.Equals("Created") && 
                                !szFixedKey.Equals("Device") &&
                                !szFixedKey.Equals("Rcvr Type") && 
                                !szFixedKey.Equals("User") && 
                                !szFixedKey.Equals("Latitude") && 
                                !szFixedKey.Equals("Longitude"))
                            { szVal = "Upgrade to PointMan Plus"; }

                            oWroteHash.put(szKey, szKey);

                            AddExtendedData(oWriter, szKey, szVal);
                        }

                        // An Altitude property on the vertex, even an empty one, suppresses the
                        // extra empty Altitude below.
                        if (pedigree.m_oProperties.containsKey("Altitude"))
                        {
                            bNoAlt = false;
                        }
                    }
                }

                double Lon1 = p.getLon();
                double Lat1 = p.getLat();

                oWroteHash.put("Latitude", "Latitude");
                oWroteHash.put("Longitude", "Longitude");

                // writes last, so will overwrite existing.
                AddExtendedData(oWriter, "Latitude", Lat1.ToString() ?? "");
                AddExtendedData(oWriter, "Longitude", Lon1.ToString() ?? "");

                if (bNoAlt )
                {
                    oWroteHash.put("Altitude", "Altitude");
                    AddExtendedData(oWriter, "Altitude", "");
                }

                // write all the rest that need empty fields
                for (int i = 0; i < oKmlStyle.m_oProps.size(); i++)
                {
                    // SavePlaceMarks fills only m_oPedigree of a _Ped style, so for those styles
                    // this loop finds no keys.
                    string key = oKmlStyle.m_oProps.getKey(i);

                    if (!oWroteHash.containsKey(key))
                    { AddExtendedData(oWriter, key, ""); }
                }

                for (int i = 0; i < oKmlStyle.m_oPedigree.size(); i++)
                {
                    string key = oKmlStyle.m_oPedigree.getKey(i);

                    if (!oWroteHash.containsKey(key))
                    { AddExtendedData(oWriter, key, ""); }
                }

                oWriter.WriteEndElement();

                oWriter.WriteStartElement("Point");

                oWriter.WriteStartElement("extrude");
                oWriter.WriteString("0");
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("altitudeMode");
                oWriter.WriteString("clampToGround");
                oWriter.WriteEndElement();

                oWriter.WriteStartElement("coordinates");
                // Only longitude and latitude go into the geometry; the vertex's altitude stays in
                // ExtendedData.
                AddCoordinates(oWriter, p);
                oWriter.WriteEndElement();

                oWriter.WriteEndElement();

                oWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                App.e("KmlWriter.AddPedigreePlaceMark", ex);
                return false;
            }

            return true;
        }

		/// <summary>
		/// Writes the first coordinate list as KML tuples, longitude before latitude, separated by
		/// single spaces and with no altitude component. The invariant culture keeps the decimal
		/// point a period whatever the device locale. Points (-122.5, 45.25) and (-122.4, 45.3)
		/// give -122.5,45.25 -122.4,45.3. Polygon rings are written with every stored point, the
		/// closing point included.
		/// </summary>
		protected void AddCoordinates(XmlWriter oWriter, PlaceMarkData oData)
		{
			string szCoord = "";

			List<GeoPointEx>aPoints = oData.m_aGeoList[0];
			for (int j = 0; j < aPoints.Count; j++)
			{
				GeoPointEx p = aPoints[j];

				double Lon = p.getLon();
				double Lat = p.getLat();

				if (j > 0)
				{ szCoord += " "; }
				szCoord += Lon.ToString(CultureInfo.InvariantCulture) + "," + Lat.ToString(CultureInfo.InvariantCulture);
			}

			oWriter.WriteString(szCoord);
		}

        /// <summary>
        /// Writes a single vertex in the same longitude,latitude format as the list version, for
        /// example -122.5,45.25.
        /// </summary>
        protected void AddCoordinates(XmlWriter oWriter, GeoPointEx p)
        {
            string szCoord = "";

            double Lon = p.getLon();
            double Lat = p.getLat();

            szCoord += Lon.ToString(CultureInfo.InvariantCulture) + "," + Lat.ToString(CultureInfo.InvariantCulture);

            oWriter.WriteString(szCoord);
        }

    }
}
