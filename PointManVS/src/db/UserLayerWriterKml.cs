/*
 * Converts KML placemarks into GeoJSON-style feature objects and hands them to the app data cache,
 * one feature per ImportFeatures call. It can also pull the KML document out of a KMZ archive, and
 * split one KML file into several KML files grouped by geometry kind. WriteFeaturesKml loads the
 * whole document, picks every Placemark at any depth regardless of namespace, and builds each
 * feature with WriteKmlToJson, which also adds any new property names to the caller's schema map.
 * SplitKml sorts placemarks into six buckets and then calls SaveKml once per bucket; each call
 * writes one or more files from a bundled template and appends a path, type and label entry for
 * each file.
 */
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace PointManVS.db
{
    /// <summary>
    /// Clase para crear la Capa de usuario a partir de un archivo kml
    /// </summary>
    public class UserLayerWriterKml : KmlXml
    {
        /// <summary>
        /// Destination for imported features; set once by the constructor and used by
        /// WriteFeaturesKml for every placemark.
        /// </summary>
        protected AppDataCacheTx m_oCache;

        public UserLayerWriterKml(AppDataCacheTx oCache)
        {
            m_oCache = oCache;
        }

        /// <summary>
        /// All features from one call share the same timestamp, and oSchema is filled in as a side
        /// effect, so callers can read the discovered field names after the call returns.
        /// </summary>
        public void WriteFeaturesKml(string szMapID, model.ImportLayer oImport, ListHash<string> oSchema)
        {
            try
            {
                long lDate = StrUtils.getTimeMillisLong();
                string szLayerID  = oImport.m_oLayer.m_szLayerID;
                XmlDocument oDoc = new XmlDocument();
                // The parser context predeclares the xsi prefix, so files that use xsi attributes
                // without declaring the namespace still load instead of failing with an
                // undeclared-prefix error.
                XmlReaderSettings oSettings = new XmlReaderSettings();
                oSettings.NameTable = new NameTable();
                XmlNamespaceManager ns = new XmlNamespaceManager(oSettings.NameTable);
                ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                XmlParserContext pc = new XmlParserContext(null, ns, "", XmlSpace.Default);

                using (XmlReader oReader = XmlReader.Create(oImport.m_szFile, oSettings, pc))
                {
                    oDoc.Load(oReader);

                    // Matching on local-name() finds placemarks whether or not the KML default
                    // namespace is present, and at any folder depth.
                    XmlNodeList oNodes = oDoc.SelectNodes("//*[local-name() = 'Placemark']");

                    foreach (XmlNode oNode in oNodes)
                    {
                        // escribo el json
                        JSONObject oFeature = WriteKmlToJson(szLayerID, oNode, oSchema);

                        // escribo el feature en json
                        JSONObject oJson = new JSONObject();
                        // Each placemark is wrapped in its own {"features":[feature]} envelope, so
                        // the cache receives one single-feature collection per call rather than
                        // one batch.
                        JSONArray oFeatures = new JSONArray();
                        oJson.Put("features", oFeatures);
                        oFeatures.Put(oFeature);

                        m_oCache.ImportFeatures(szMapID, szLayerID, oJson, lDate);
                    }
                }
            }
            catch (Exception oEx)
            {
                // Errors are logged with the method name and then rethrown, so a bad file stops
                // the import at the first failing placemark.
                App.e("UserLayerWriter.WriteFeaturesKml", oEx);
                throw oEx;
            }
        }

        /// <summary>
        /// Builds one feature as type Feature, a unique id, a geometry object and a properties
        /// object. Only the first matching geometry kind is used, in the order Point, LineString,
        /// Polygon, MultiGeometry. If none match, geometry keeps no type and empty coordinates.
        /// </summary>
        protected JSONObject WriteKmlToJson(string szLayerID, XmlNode oNode, ListHash<string> oSchema)
        {
            JSONObject o = new JSONObject();

            try
            {
                o.Put("type", "Feature");
                // The id is the layer id plus a fresh global uid, for example "L1.<uid>", so ids
                // are unique across imports into the same layer.
                o.Put("id", szLayerID + "." + UidUtils.globalUid());

                JSONObject oGeom = new JSONObject();
                o.Put("geometry", oGeom);

                oGeom.Put("columnName", "geometry");

                JSONArray aCoor = new JSONArray();
                oGeom.Put("coordinates", aCoor);

                // Each lookup is done up front, and the if/else chain below decides precedence: a
                // placemark holding both a Point and a Polygon becomes a Point.
                XmlNode eGeomPoint = GetChild(oNode, "Point");
                XmlNode eGeomLs = GetChild(oNode, "LineString");
                XmlNode eGeomPg = GetChild(oNode, "Polygon");
                XmlNode eGeomMult = GetChild(oNode, "MultiGeometry");

                if (eGeomPoint != null)
                {
                    oGeom.Put("type", "Point");
                    String szText = GetChildValue(eGeomPoint, "coordinates");
                    // Point coordinates are written flat as [x, y], not as a nested pair.
                    GetCoordinatesKml(aCoor, szText, true);
                }
                else if (eGeomLs != null)
                {
                    oGeom.Put("type", "LineString");
                    String szText = GetChildValue(eGeomLs, "coordinates");
                    GetCoordinatesKml(aCoor, szText, false);
                }
                else if (eGeomPg != null)
                {
                    // A single KML Polygon is stored as a MultiPolygon holding one polygon with
                    // one ring, giving coordinates [[[ [x,y], ... ]]]. Only the outer boundary is
                    // read, so inner rings (holes) are dropped.
                    oGeom.Put("type", "MultiPolygon");
                    XmlNode eOuter = GetChild(eGeomPg, "outerBoundaryIs");
                    XmlNode eLinear = GetChild(eOuter, "LinearRing");
                    String szText = GetChildValue(eLinear, "coordinates");

                    JSONArray aMain = new JSONArray();
                    JSONArray aCoor2 = new JSONArray();
                    aMain.Put(aCoor2);
                    aCoor.Put(aMain);

                    GetCoordinatesKml(aCoor2, szText, false);
                }
                else if (eGeomMult != null)
                {
                    // The geometry type comes from the first LineString or Polygon child found.
                    // Later children are still appended even if they are of the other kind. Point
                    // children are ignored, and if no LineString or Polygon is present the
                    // geometry gets no type.
                    bool bFound = false;
                    XmlNodeList aGeomsMult = eGeomMult.ChildNodes;
                    for (int i = 0; i < aGeomsMult.Count; i++)
                    {
                        XmlNode eGeomMultChild = (XmlNode)aGeomsMult[i];
                        string Name = eGeomMultChild.LocalName;
                        if ("LineString".Equals(Name) || "Polygon".Equals(Name))
                        {
                            if (!bFound)
                            {
                                if ("LineString".Equals(eGeomMultChild.LocalName))
                                {
                                    oGeom.Put("type", "MultiLineString");
                                }
                                else if ("Polygon".Equals(eGeomMultChild.LocalName))
                                {
                                    oGeom.Put("type", "MultiPolygon");
                                }

                                bFound = true;
                            }

                            // Each MultiGeometry child adds one level of nesting, [[x,y],...]. A
                            // Polygon child adds one more level for its outer ring, matching the
                            // single-Polygon shape above.
                            JSONArray aCoor2 = new JSONArray();
                            aCoor.Put(aCoor2);

                            // For a LineString child, coordinates are read straight from the
                            // child. For a Polygon child, they come from its
                            // outerBoundaryIs/LinearRing.
                            XmlNode eCoorParent = eGeomMultChild;
                            if ("Polygon".Equals(Name))
                            {
                                JSONArray aRing = new JSONArray();
                                aCoor2.Put(aRing);
                                aCoor2 = aRing;
                                eCoorParent = GetChild(GetChild(eGeomMultChild, "outerBoundaryIs"), "LinearRing");
                            }

                            string szText = GetChildValue(eCoorParent, "coordinates");

                            GetCoordinatesKml(aCoor2, szText, false);
                        }
                    }

                }

                JSONObject oProp = new JSONObject();
                o.Put("properties", oProp);

                // The placemark name is stored twice, under Title and under Name, and both are
                // registered in the schema as string fields.
                String szPt = "Title";
                String szName = GetChildValue(oNode, "name");
                oProp.Put(szPt, szName);

                // The schema only grows: existing entries keep whatever type they already have,
                // and new fields are always typed "string".
                if (!oSchema.containsKey(szPt))
                {
                    oSchema.put(szPt, "string");
                }

                szPt = "Name";
                oProp.Put(szPt, szName);

                if (!oSchema.containsKey(szPt))
                {
                    oSchema.put(szPt, "string");
                }

                // Each ExtendedData/Data element becomes a property, keyed by the converted name
                // attribute, whose value is the text of its value child. Other child kinds such as
                // SchemaData are not read.
                XmlNode oData = GetChild(oNode, "ExtendedData");
                if (oData != null)
                {
                    XmlNodeList aData = oData.ChildNodes;

                    for (int i = 0; i < aData.Count; i++)
                    {
                        XmlNode eData = aData[i];
                        if ("Data".Equals(eData.LocalName))
                        {
                            String szField = PlaceMarkData.ToFieldName(GetAttrib(eData, "name"));
                            String szValue = GetChildValue(eData, "value");

                            // Latitude and Longitude fields are skipped after name conversion,
                            // because the position is already carried by the geometry.
                            if (!"Latitude".Equals(szField) && !"Longitude".Equals(szField))
                            {
                                oProp.Put(szField, szValue);

                                if (!oSchema.containsKey(szField))
                                {
                                    oSchema.put(szField, "string");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception oEx)
            {
                App.e("UserLayerWriter.WriteKmlToJson", oEx);
                throw oEx;
            }

            return o;
        }

        /// <summary>
        /// Expects the archive to hold doc.kml at its root; the extracted file is copied to
        /// szKmlPath.
        /// </summary>
        public void GetKmlFromKmz(String szTempDir, String szKmzPath, String szKmlPath)
        {
            // Extraction goes into a fixed a_zip subfolder of the temp directory, so two
            // concurrent calls with the same temp directory would share it.
            string outputPath = Path.Combine(szTempDir, "a_zip");
            Directory.CreateDirectory(outputPath);

            try
            {
                FileUtils.UnpackZipFile(szKmzPath, outputPath);

                FileUtils.CopyFile(Path.Combine(outputPath, "doc.kml"), szKmlPath);

            }
            catch (Exception oEx)
            {
                App.e("UserLayerWriter.GetKmlFromKmz", oEx);
                throw oEx;
            }

            // The extraction folder is deleted only on success. When unpacking or copying throws,
            // the exception is rethrown before this line runs, and the folder is left in place.
            FileUtils.DeleteDir(outputPath);
        }

        /// <summary>
        /// Returns one entry per written file, each a three-item list of file path, type name and
        /// display label. Placemarks with no recognised geometry are dropped, not written anywhere.
        /// </summary>
        public List<List<string>> SplitKml(String szTmpPath, String szKmlPath)
        {
            List<List<string>> oList = new List<List<string>>();

            // Each bucket keeps two parallel lists: the placemark and its original parent. SaveKml
            // uses the parent to keep placemarks from different folders in separate files.
            List<XmlNode> aNodeParentPt = new List<XmlNode>();
            List<XmlNode> aNodePt = new List<XmlNode>();

            List<XmlNode> aNodeParentLn = new List<XmlNode>();
            List<XmlNode> aNodeLn = new List<XmlNode>();

            List<XmlNode> aNodeParentMln = new List<XmlNode>();
            List<XmlNode> aNodeMln = new List<XmlNode>();

            List<XmlNode> aNodeParentPl = new List<XmlNode>();
            List<XmlNode> aNodePl = new List<XmlNode>();

            List<XmlNode> aNodeParentMPl = new List<XmlNode>();
            List<XmlNode> aNodeMPl = new List<XmlNode>();

            List<XmlNode> aNodeParentPd = new List<XmlNode>();
            List<XmlNode> aNodePd = new List<XmlNode>();

            XmlDocument oDoc = new XmlDocument();
            XmlReaderSettings oSettings = new XmlReaderSettings();
            oSettings.NameTable = new NameTable();
            XmlNamespaceManager ns = new XmlNamespaceManager(oSettings.NameTable);
            ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            XmlParserContext pc = new XmlParserContext(null, ns, "", XmlSpace.Default);

            using (XmlReader oReader = XmlReader.Create(szKmlPath, oSettings, pc))
            {
                oDoc.Load(oReader);

                XmlNodeList oNodes = oDoc.SelectNodes("//*[local-name() = 'Placemark']");

                // The node list is copied first because each placemark is detached from the
                // document inside this loop.
                foreach (XmlNode oChild in oNodes.Cast<XmlNode>().ToList())
                {
                    // POINT
                    {
                        XmlNode oNode = oChild.SelectSingleNode("*[local-name() = 'Point']");
                        if (oNode != null)
                        {
                            XmlNode oName = oChild.SelectSingleNode("*[local-name() = 'name']");

                            // A Point placemark whose name compares equal to "Pedigree" goes to
                            // its own bucket instead of the ordinary point bucket.
                            if (oName != null && "Pedigree".CompareTo(oName.InnerText) == 0)
                            {
                                aNodeParentPd.Add(oChild.ParentNode);
                                aNodePd.Add(oChild);
                            }
                            else
                            {
                                aNodeParentPt.Add(oChild.ParentNode);
                                aNodePt.Add(oChild);
                            }
                        }
                        else
                        {
                            oNode = oChild.SelectSingleNode("*[local-name() = 'LineString']");
                            if (oNode != null)
                            {
                                aNodeParentLn.Add(oChild.ParentNode);
                                aNodeLn.Add(oChild);
                            }
                            else
                            {
                                // MultiGeometry is tested for a LineString before a Polygon, so a
                                // MultiGeometry holding both kinds is classed as a multiline.
                                oNode = oChild.SelectSingleNode("*[local-name() = 'MultiGeometry']/*[local-name() = 'LineString']");
                                if (oNode != null)
                                {
                                    aNodeParentMln.Add(oChild.ParentNode);
                                    aNodeMln.Add(oChild);
                                }
                                else
                                {
                                    oNode = oChild.SelectSingleNode("*[local-name() = 'Polygon']");
                                    if (oNode != null)
                                    {
                                        aNodeParentPl.Add(oChild.ParentNode);
                                        aNodePl.Add(oChild);
                                    }
                                    else
                                    {
                                        oNode = oChild.SelectSingleNode("*[local-name() = 'MultiGeometry']/*[local-name() = 'Polygon']");
                                        if (oNode != null)
                                        {
                                            aNodeParentMPl.Add(oChild.ParentNode);
                                            aNodeMPl.Add(oChild);
                                        }
                                    }
                                }
                            }

                        }

                        // elimino el nodo
                        oChild.ParentNode.RemoveChild(oChild);
                    }

                   
                }

                // The argument order is folder and file prefix, then the type passed on to the
                // caller, then the label. For example, multilines are typed MultiLine but labelled
                // Line.
                SaveKml(oDoc, oList, szTmpPath, "a_pt", aNodeParentPt, aNodePt, "Point", "Point");
                SaveKml(oDoc, oList, szTmpPath, "a_ln", aNodeParentLn, aNodeLn, "Line", "Line");
                SaveKml(oDoc, oList, szTmpPath, "a_mln", aNodeParentMln, aNodeMln, "MultiLine", "Line");
                SaveKml(oDoc, oList, szTmpPath, "a_pl", aNodeParentPl, aNodePl, "Polygon", "Polygon");
                SaveKml(oDoc, oList, szTmpPath, "a_mpl", aNodeParentMPl, aNodeMPl, "MultiPolygon", "Polygon");
                SaveKml(oDoc, oList, szTmpPath, "a_pd", aNodeParentPd, aNodePd, "Point", "Pedigree");
            }

            return oList;
        }

        /// <summary>
        /// Writes the nodes of one bucket into files named prefix + counter, such as a_pt0.kml and
        /// a_pt1.kml. A new file starts whenever the parent changes from the previous node, so each
        /// file holds one run of consecutive placemarks from the same folder. An empty bucket
        /// writes no file and adds no entry.
        /// </summary>
        protected void SaveKml(XmlDocument oDoc, List<List<string>> aList, String szTmpPath, String szKmlFile,
            List<XmlNode> aParent, List<XmlNode> aNode, String szType, string szLabel)
        {
            // i walks the nodes across all files; j counts the files written and numbers both the
            // file name and the label.
            int i = 0;
            int j = 0;
            XmlNode eParent = null;
            while (i < aNode.Count)
            {
                XmlDocument oDocNew = new XmlDocument();

                // Each output file starts from a fresh copy of the bundled import.kml template,
                // which must contain a Folder element that receives the placemarks.
                using (Stream oStream = App.getAssetStream("import.kml"))
                {
                    oDocNew.Load(oStream);
                }

                int nCount = 0;
                XmlNode eFolderNew = oDocNew.SelectSingleNode("//*[local-name() = 'Folder']");

                for (; i < aNode.Count; i++)
                {
                    XmlNode mPar = aParent[i];
                    // A null eParent means a new file has just started, so its first node is
                    // always accepted and sets the parent for the run.
                    if (eParent == null || mPar == eParent)
                    {
                        // ImportNode with deep copy clones the placemark into the new document.
                        // This still works after SplitKml has detached the node from its source
                        // document.
                        XmlNode eNewCh = oDocNew.ImportNode((XmlNode)aNode[i], true);
                        eFolderNew.AppendChild(eNewCh);
                        eParent = mPar;
                        nCount++;
                    }
                    else
                    {
                        // On a parent change, i is not advanced, so the outer loop starts the next
                        // file with this same node. For example, parents A, A, B give a_pt0.kml
                        // with two placemarks and a_pt1.kml with one.
                        eParent = null;
                        break;
                    }
                }

                if (nCount > 0)
                {
                    string szLabelChild = szLabel;
                    // The first file keeps the bare label, and later ones get a suffix: "Point",
                    // "Point 1", "Point 2".
                    if (j > 0)
                    {
                        szLabelChild = szLabelChild + " " + j.ToString();
                    }

                    string oKmlPath = Path.Combine(szTmpPath, szKmlFile + j.ToString() + ".kml");

                    oDocNew.Save(oKmlPath);

                    j++;
                    List<string> aTemp = new List<string>();
                    aTemp.Add(oKmlPath);
                    aTemp.Add(szType);
                    aTemp.Add(szLabelChild);

                    aList.Add(aTemp);
                }
            }
        }

        /// <summary>
        /// Writes longitude/latitude pairs into aCoor. If bPoint is true, values are appended flat;
        /// otherwise each pair becomes its own [x, y] array.
        /// </summary>
        protected void GetCoordinatesKml(JSONArray aCoor, string szKmlList, bool bPoint)
        {
            // The coordinates are split on spaces, tabs and newlines. Empty pieces and pieces with
            // fewer than two parts are skipped.
            string[] aSplit = szKmlList.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (int j = 0; j < aSplit.Length; j++)
            {
                string szPointA = aSplit[j];
                // KML tuples are lon,lat[,alt]; any altitude or further parts are ignored.
                string[] aCoord = szPointA.Split(",");
                if (aCoord.Length >= 2)
                {
                    // The invariant culture makes "." the decimal separator whatever the machine
                    // locale. A non-numeric part throws here and aborts the whole feature.
                    double dY = double.Parse(aCoord[1], CultureInfo.InvariantCulture);
                    double dX = double.Parse(aCoord[0], CultureInfo.InvariantCulture);

                    // In point mode, a tuple list with several entries would be appended one after
                    // another into a single flat array, for example [x1, y1, x2, y2].
                    if (bPoint)
                    {
                        aCoor.Put(dX);
                        aCoor.Put(dY);
                    }
                    else
                    {
                        // Example: "-3.7,40.4,0 -3.8,40.5,0" gives [[-3.7,40.4],[-3.8,40.5]].
                        JSONArray aPt = new JSONArray();
                        aPt.Put(dX);
                        aPt.Put(dY);
                        aCoor.Put(aPt);
                    }
                }
            }
        }
    }
}
