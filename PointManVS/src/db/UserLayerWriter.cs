/*
 * Creates, updates and deletes user map layers by building layer folders on disk and editing three
 * JSON files per map: usrlayers.txt, config.txt and the project file <mapID>.txt. CreateLayer
 * copies the import file into a temporary folder, where UserLayerWriterKml splits Kml or Kmz into
 * one ImportLayer per geometry type. Each import layer then gets a free Layer_NNNN id, a folder,
 * features and a schema, optional editing fields, and entries in the three files. UpdateLayer
 * repeats the editing-field and entry steps for an existing id, and DeleteLayer only removes the
 * entries. Protected helpers log and rethrow while the public methods log and swallow, so a
 * failure midway can leave some files written and others not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db
{
    public class UserLayerWriter
    {
        protected AppDataCacheTx m_oCache = null;
        protected SearchReportDB m_oSearchDB = null;
        protected GeoReader m_oReader = null;
        /// <summary>
        /// Built in the constructor from the same cache; it splits and unpacks Kml or Kmz files and
        /// writes Kml features along with the schema field types it finds.
        /// </summary>
        protected UserLayerWriterKml m_oImportKml = null;

        // Constructor
        //
        public UserLayerWriter(AppDataCacheTx oCache, SearchReportDB oSearchDB, GeoReader oReader)
        { 
            m_oCache = oCache;
            m_oSearchDB = oSearchDB;
            m_oReader = oReader;

            m_oImportKml = new UserLayerWriterKml(oCache);
        }

        // Get all the user layers in the map. We store these in a separate
        // file that is only revealed in platform, not in Terra Explorer.
        //
        public JSONObject GetUserLayers(string szMapID)
        {
            // Stays null if reading or parsing throws, and WriteUserLayer then fails when it asks
            // that null for its layers array.
            JSONObject oUserLayers = null;
            try
            {
                string szFile = Path.Combine(m_oCache.getMapDir(szMapID), "usrlayers.txt");
                if (File.Exists(szFile))
                {
                    oUserLayers = JsonUtils.ParseFile(szFile);
                }
                else
                {
                    // User does not have user layers. Create an
                    // empty structure.
                    //
                    oUserLayers = new JSONObject();

                    // This default structure is only held in memory; WriteUserLayer saves it, so
                    // the file first appears once a layer is written.
                    JSONArray oLayersx = new JSONArray();
                    oUserLayers.Put("admin", "true");
                    oUserLayers.Put("layers", oLayersx);
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.GetUserLayers", oEx); }
            return oUserLayers;
        }
        
        // Create a user layer from an import request.
        //
        public void CreateLayer(string szMapID, JSONObject oArg)
        {
            // Declared outside the try so that the cleanup after the catch can remove the folder
            // even when a step throws.
            string szTempDir = null;
            List<ImportLayer> aList = new List<ImportLayer>();
            try
            {
                //create temp folder
                string szImportDir = Path.Combine(m_oCache.getMapDir(szMapID), "import");
                if (!Directory.Exists(szImportDir)) Directory.CreateDirectory(szImportDir);

                // Each call gets its own subfolder under the map's import folder, so the fixed
                // temporary file names used by GetImportLayers cannot clash between imports.
                szTempDir = Path.Combine(szImportDir, UidUtils.localUid());
                Directory.CreateDirectory(szTempDir);

                // Get list of import layers.
                //
                GetImportLayers(szTempDir, aList, oArg);

                // For each import layer, write out user layer config files,
                // create a layer folder, write out features, write out schema
                // (and any related pedigree fields), and write out the config,
                // project, and user layer files.
                //
                for (int i=0; i<aList.Count; i++)
                {
                    ImportLayer oImport = aList[i];

                    // Find layer folder name.
                    //
                    string szLayerID;
                    // Probing starts at 1000 and takes the first number with no folder; for
                    // example, if Layer_1000 and Layer_1001 exist, the id is Layer_1002.
                    // WriteLayerFolder creates the folder before the next pass, so layers from one
                    // import get different ids.
                    for(int lx=1000; ; lx++)
                    {
                        szLayerID = "Layer_" + lx.ToString();
                        string szLayerDir = Path.Combine(m_oCache.getLayerDir(szMapID), szLayerID);
                        if (!Directory.Exists(szLayerDir)) break;
                    }

                    // Must be set before the writes below, because each of them reads m_szLayerID.
                    oImport.m_oLayer.m_szLayerID = szLayerID;

                    WriteLayerFolder(szMapID, szLayerID);
                    // This writes the feature files and the schema table that CheckMaxSize and
                    // WriteLayerSchemaPedigree read next, so it must come first.
                    WriteFeatures(szMapID, oImport);
                    if (oImport.m_oLayer.m_bEditFeatureLocation)
                    {
                        // Feature layers can be marked as editable (pedigree
                        // and move features). This requires special fields
                        // in layer schema.
                        //
                        try
                        {
                            // If the vertex limit is exceeded or the schema write fails, the catch
                            // clears the editable flag, and the layer is still saved, as not
                            // editable.
                            CheckMaxSize(szMapID, szLayerID, oImport.m_szFeatureType);
                            WriteLayerSchemaPedigree(szMapID, szLayerID, oImport.m_szFeatureType);
                        }
                        catch (Exception oEx)
                        {
                            // Kml import 
                            //
                            oImport.m_oLayer.m_bEditFeatureLocation = false;
                        }
                    }

                    // A throw from any of these three writers reaches the outer catch and stops
                    // the loop, so later import layers are skipped while folders already made
                    // remain.
                    WriteUserLayer(szMapID, oImport.m_oLayer);
                    WriteProjectFile(szMapID, oImport.m_oLayer);
                    WriteConfigFile(szMapID, oImport.m_oLayer, oImport.m_szFeatureType);
                }  // for ...
            }
            catch (Exception oEx) { App.e("UserLayerWriter.CreateLayer", oEx); }

            // Runs whether or not an exception was caught, so the temporary copy is always
            // removed; layer folders already written under the layer directory are kept.
            if (szTempDir != null) FileUtils.DeleteDir(szTempDir);
        }

        /// <summary>
        /// Rewrites an existing layer's entries from the request JSON, reusing the feature type
        /// stored in config.txt.
        /// </summary>
        public void UpdateLayer(string szMapID, JSONObject oArg)
        {
            try
            {
                UserLayer oUsrLayer = UserLayer.fromJSON(oArg);
                string szLayerID = oUsrLayer.m_szLayerID;
                // Empty when config.txt has no entry for the id; CheckMaxSize then scans the
                // feature files, the pedigree step adds no fields, and config records an empty
                // feature_type.
                string szFeatureType = GetFeatureType(szMapID, oUsrLayer);

                // If turning on editing fails, the flag is cleared before any file is written, so
                // all three files save the layer as not editable.
                if (oUsrLayer.m_bEditFeatureLocation)
                {
                    // Feature layers can be marked as editable (pedigree
                    // and move features). This requires special fields
                    // in layer schema.
                    //
                    try
                    {
                        CheckMaxSize(szMapID, szLayerID, szFeatureType);
                        WriteLayerSchemaPedigree(szMapID, szLayerID, szFeatureType);
                    }
                    catch (Exception oEx)
                    {
                        // Kml import 
                        //
                        oUsrLayer.m_bEditFeatureLocation = false;
                    }
                }

                WriteUserLayer(szMapID, oUsrLayer);
                WriteProjectFile(szMapID, oUsrLayer);
                WriteConfigFile(szMapID, oUsrLayer, szFeatureType);
            }
            catch (Exception oEx) { App.e("UserLayerWriter.UpdateLayer", oEx); }
        }
        
        // Remove a user layer.
        //
        public void DeleteLayer(string szMapID, string szLayerID)
        {
            // Each remove returns quietly when the id is missing, but a throw in one skips the
            // ones after it; layer folders and feature files are left on disk.
            try
            {
                WriteConfigFileRemove(szMapID, szLayerID);
                WriteProjectFileRemove(szMapID, szLayerID);
                WriteUserLayerRemove(szMapID, szLayerID);
            }
            catch(Exception oEx) { App.e("UserLayerWriter.DeleteLayer", oEx); }
        }

        // Add config file entry for the user layer.
        //
        protected void WriteConfigFile(string szMapID, UserLayer oUsrLayer, string szFeatureType)
        {
            try
            {
                // The file must already exist with a "layers" array; otherwise the exception is
                // logged and rethrown to the caller.
                string szFile = Path.Combine(m_oCache.getMapDir(szMapID), "config.txt");
                JSONObject oConfig = JsonUtils.ParseFile(szFile);

                string szLayerID = oUsrLayer.m_szLayerID;

                // Used only when no entry has the id, and then appended; a matched entry is edited
                // in place, so keys this method never touches are kept.
                JSONObject oLayer = new JSONObject();
                int nConfig = -1;

                JSONArray oLayers = oConfig.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    if (JsonUtils.getString(oLx, "id").CompareTo(szLayerID) == 0)
                    {
                        oLayer = oLx;
                        nConfig = i;
                        break;
                    }
                }

                oLayer.Put("id", oUsrLayer.m_szLayerID);
                oLayer.Put("name", oUsrLayer.m_szLayerName);

                // Each optional key is removed first and added back only when the new value is
                // non-empty, so clearing a value in the layer drops the key instead of leaving the
                // old one.
                oLayer.Remove("group");
                if(oUsrLayer.m_szGroup != null && oUsrLayer.m_szGroup.Length > 0) oLayer.Put("group", oUsrLayer.m_szGroup);

                oLayer.Remove("icon");
                if (oUsrLayer.m_szIcon != null && oUsrLayer.m_szIcon.Length > 0) oLayer.Put("icon", oUsrLayer.m_szIcon);

                oLayer.Remove("color");
                if (oUsrLayer.m_szBaseColor != null && oUsrLayer.m_szBaseColor.Length > 0) oLayer.Put("color", oUsrLayer.m_szBaseColor);

                oLayer.Remove("bd_color");
                if (oUsrLayer.m_szBorderColor != null && oUsrLayer.m_szBorderColor.Length > 0) oLayer.Put("bd_color", oUsrLayer.m_szBorderColor);

                oLayer.Put("feature_type", szFeatureType);
                oLayer.Put("draw", "local");

                // dx and move are always both present or both absent, following
                // m_bEditFeatureLocation.
                oLayer.Remove("dx");
                oLayer.Remove("move");
                if (oUsrLayer.m_bEditFeatureLocation)
                {
                    oLayer.Put("dx", "true");
                    oLayer.Put("move", "true");
                }

                oLayer.Remove("is_view");
                if (oUsrLayer.m_bViewOnlyFeatures) oLayer.Put("is_view", "true");
                
                // A matched entry is written back at its own index, so layer order in config.txt
                // is kept; a new layer goes to the end.
                if (nConfig >= 0)
                {
                    oLayers.Put(nConfig, oLayer);
                }
                else
                {
                    oLayers.Put(oLayer);
                }

                // The whole file is overwritten with the edited object, not appended to.
                using (StreamWriter oFile = new StreamWriter(szFile, false))
                {
                    oFile.Write(oConfig.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteConfigFile", oEx); throw oEx; }
        }
        
        // Remove config file entry based on layer id.
        //
        protected void WriteConfigFileRemove(string szMapID, string szLayerID)
        {
            try
            {
                string szFile = Path.Combine(m_oCache.getMapDir(szMapID), "config.txt");
                JSONObject oConfig = JsonUtils.ParseFile(szFile);

                int nConfig = -1;

                JSONArray oLayers = oConfig.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    if (JsonUtils.getString(oLx, "id").CompareTo(szLayerID) == 0)
                    {
                        nConfig = i;
                        break;
                    }
                }
                // An unknown id leaves the file untouched and raises no error.
                if (nConfig == -1) return;

                oLayers.Remove(nConfig);

                using (StreamWriter oFile = new StreamWriter(szFile, false))
                {
                    oFile.Write(oConfig.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteConfigFileRemove", oEx); throw oEx; }
        }

        // Get old feature type from config file.
        //
        protected string GetFeatureType(string szMapID, UserLayer oUsrLayer)
        {
            string szFeatureType = "";
            try
            {
                string szFile = Path.Combine(m_oCache.getMapDir(szMapID), "config.txt");
                JSONObject oConfig = JsonUtils.ParseFile(szFile);

                string szLayerID = oUsrLayer.m_szLayerID;

                JSONObject oLayer = null;

                JSONArray oLayers = oConfig.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    if (JsonUtils.getString(oLx, "id").CompareTo(szLayerID) == 0)
                    {
                        oLayer = oLx;
                        break;
                    }
                }
                // A missing entry gives "" rather than an exception; read or parse errors are
                // logged and rethrown.
                if (oLayer == null) return "";

                szFeatureType = JsonUtils.getString(oLayer, "feature_type");
            }
            catch (Exception oEx) { App.e("UserLayerWriter.GetFeatureType", oEx); throw oEx; }

            return szFeatureType;
        }

        // Add project file entry for the user layer.
        //
        protected void WriteProjectFile(string szMapID, UserLayer oUsrLayer)
        {
            try
            {
                // Unlike the other files, this one sits in the general map directory, named
                // <mapID>.txt, and not in the map's own folder.
                string szFile = Path.Combine(m_oCache.getMapDir(), szMapID + ".txt");
                JSONObject oProject = JsonUtils.ParseFile(szFile);

                string szLayerID = oUsrLayer.m_szLayerID;

                // The entry holds only the id, so replacing an existing entry drops any other keys
                // it had.
                JSONObject oLayer = new JSONObject();
                oLayer.Put("id", szLayerID);

                int nLayer = -1;

                JSONArray oLayers = oProject.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    if (JsonUtils.getString(oLx, "id").CompareTo(szLayerID) == 0)
                    {
                        nLayer = i;
                        break;
                    }
                }

                if (nLayer>=0)
                {
                    oLayers.Put(nLayer, oLayer);
                }
                else
                {
                    oLayers.Put(oLayer);
                }

                using (StreamWriter oFile = new StreamWriter(szFile, false))
                {
                    oFile.Write(oProject.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteProjectFile", oEx); throw oEx; }
        }
        
        // Remove project file entry based on layer id.
        //
        protected void WriteProjectFileRemove(string szMapID, string szLayerID)
        {
            try
            {
                string szFile = Path.Combine(m_oCache.getMapDir(), szMapID + ".txt");
                JSONObject oProject = JsonUtils.ParseFile(szFile);

                int nLayer = -1;

                JSONArray oLayers = oProject.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    if (JsonUtils.getString(oLx, "id").CompareTo(szLayerID) == 0)
                    {
                        nLayer = i;
                        break;
                    }
                }
                // Returns without rewriting the file when no entry has the id.
                if (nLayer == -1) return;

                oLayers.Remove(nLayer);

                using (StreamWriter oFile = new StreamWriter(szFile, false))
                {
                    oFile.Write(oProject.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteProjectFileRemove", oEx); throw oEx; }
        }
        
        // Add user layer file entry for the user layer.
        //
        protected void WriteUserLayer(string szMapID, UserLayer oUsrLayer)
        {
            try
            {
                // Going through GetUserLayers means a missing file starts from the default
                // structure, so this call creates usrlayers.txt.
                JSONObject oListx = GetUserLayers(szMapID);

                UserLayer oLayerIn = oUsrLayer;

                // The whole entry is replaced by the layer's serialized form instead of being
                // merged as in config.txt.
                JSONObject oLayerOut = UserLayer.toJSON(oLayerIn);

                int nLayer = -1;

                JSONArray oLayers = oListx.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    // Entries in usrlayers.txt are matched on "layer_id", while config and project
                    // entries use "id".
                    if (JsonUtils.getString(oLx, "layer_id").CompareTo(oLayerIn.m_szLayerID) == 0)
                    {
                        nLayer = i;
                        break;
                    }
                }

                if (nLayer >= 0)
                {
                    oLayers.Put(nLayer, oLayerOut);
                }
                else
                {
                    oLayers.Put(oLayerOut);
                }

                string szUsrLayerFile = Path.Combine(m_oCache.getMapDir(szMapID), "usrlayers.txt");

                using (StreamWriter oFile = new StreamWriter(szUsrLayerFile, false))
                {
                    oFile.Write(oListx.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteUserLayer", oEx); throw oEx; }
        }
        
        // Remove user layer file entry based on layer id.
        //
        protected void WriteUserLayerRemove(string szMapID, string szLayerID)
        {
            try
            {
                // With no file, the default structure has no layers, so the method returns without
                // writing anything.
                JSONObject oListx = GetUserLayers(szMapID);

                int nLayer = -1;

                JSONArray oLayers = oListx.GetJSONArray("layers");
                for (int i = 0; i < oLayers.Length(); i++)
                {
                    JSONObject oLx = (JSONObject)oLayers[i];
                    if (JsonUtils.getString(oLx, "layer_id").CompareTo(szLayerID) == 0)
                    {
                        nLayer = i;
                        break;
                    }
                }
                if (nLayer == -1) return;

                oLayers.Remove(nLayer);

                string szUsrLayerFile = Path.Combine(m_oCache.getMapDir(szMapID), "usrlayers.txt");

                using (StreamWriter oFile = new StreamWriter(szUsrLayerFile, false))
                {
                    oFile.Write(oListx.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteUserLayerRemove", oEx); throw oEx; }
        }

        // An editable line or polygon layer must not contain features with
        // too many vertices. We go through the feature files and compute the
        // largest vertex count; above 500 the layer can't be made editable.
        //
        protected void CheckMaxSize(string szMapID, string szLayerID, string szFeatureType)
        {
            try
            {
                // Point editing is hooked up different than
                // line and polygon for legacy reasons. Don't
                // make point support primary move. 
                //
                if(szFeatureType.ToLower().Contains("point")) return;

                // Go through each feature file and get the max
                // vertex count.
                //
                string szFeatureDir = m_oCache.getFeatureDir(szMapID, szLayerID, szLayerID);

                // Feature files that fail to parse count as 0, so they never block editing.
                int nMax = 0;
                foreach (string oFile in Directory.EnumerateFiles(szFeatureDir, "*.txt", SearchOption.TopDirectoryOnly))
                {
                    nMax = Math.Max(CheckMaxSize(oFile), nMax);
                }

                // The result goes through the error logger even when it is within the limit.
                App.e("UserLayerWriter.CheckMaxSize", "size: " + nMax.ToString());
                // The limit is exclusive: 500 vertices pass and 501 throws. Callers catch this to
                // clear the editable flag.
                if (nMax > 500)
                {
                    throw new Exception("Layers containing individual features with more than 500 vertices can't be marked as editable. (" + nMax.ToString() + ")");
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.CheckMaxSize", oEx); throw oEx; }
        }

        /// <summary>
        /// Counts the vertex positions of the GeoJSON feature in one file; Point and MultiPoint
        /// geometries count 0, and any error returns 0.
        /// </summary>
        protected int CheckMaxSize(string oFile)
        {
            try
            {
                int nMax = 0;
                JSONObject oFeature = JsonUtils.ParseFile(oFile);

                int nCount = 0;

                JSONObject oGeometry = JsonUtils.getChild(oFeature, "geometry");
                string szType = JsonUtils.getString(oGeometry, "type");
                JSONArray oCoords = JsonUtils.getArray(oGeometry, "coordinates");
                if (oCoords == null) return 0;

                if ("LineString".Equals(szType)
                    || "Polygon".Equals(szType))
                {
                    // For a polygon only the first ring is counted, so polygon holes are not
                    // included.
                    if ("Polygon".Equals(szType)) oCoords = JsonUtils.getArray(oCoords, 0);
                    // For example, a polygon whose outer ring has 5 positions and whose hole has 4
                    // counts as 5.
                    if (oCoords == null) return 0;

                    nCount += oCoords.Length();
                }
                else
                {
                    // Multi-part counts are summed over all parts, not maxed; for example, a
                    // MultiLineString with lines of 3 and 4 positions counts 7.
                    if ("MultiLineString".Equals(szType)
                        || "MultiPolygon".Equals(szType))
                    {
                        for (int x = 0; x < oCoords.Length(); x++)
                        {
                            JSONArray oCoordsx = JsonUtils.getArray(oCoords, x);
                            nCount += oCoordsx.Length();
                        }
                    }
                }

                nMax = Math.Max(nCount, nMax);

                return nMax;
            }
            catch (Exception oEx) { App.e("UserLayerWriter.CheckMaxSize", oEx); }

            return 0;
        }

        // Write feature files for the import layer.
        //
        protected void WriteFeatures(string szMapID, ImportLayer oImport)
        {
            try
            {
                // The Kml writer fills this with field names and types. For any other file type no
                // features are written, but an empty schema table is still created.
                ListHash<string> oSchema = new ListHash<string>();
                if("kml".CompareTo(oImport.m_szFileType) == 0)
                {
                    m_oImportKml.WriteFeaturesKml(szMapID, oImport, oSchema);
                }

                WriteLayerSchema(szMapID, oImport.m_oLayer.m_szLayerID, oSchema);
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteFeatures", oEx); throw oEx; }
        }

        // Write layer.txt file with feature layer schema. Data types are not always
        // accurate due to Kml data typing. You can also get haphazard results if the
        // Kml does not have same field semantics across placeholders.
        //
        protected void WriteLayerSchema(string szMapID, string szLayerID, ListHash<string> oSchema)
        {
            try
            {
                // The path is <layerDir>/<id>/table/<id>.txt, inside the folders WriteLayerFolder
                // creates, so that method must run first.
                string szTable = Path.Combine(Path.Combine(Path.Combine(m_oCache.getLayerDir(szMapID), szLayerID), "table"), szLayerID + ".txt");

                // Bounding rect covers the whole world.
                //
                JSONObject oFeature = new JSONObject();
                oFeature.Put("id", szLayerID);
                oFeature.Put("name", szLayerID);
                oFeature.Put("description", "");

                JSONArray oBounds = new JSONArray();

                // This is a fixed world extent, not computed from the features.
                oBounds.Put(-179.9);
                oBounds.Put(-85);
                oBounds.Put(179.9);
                oBounds.Put(85);

                oFeature.Put("bbox", oBounds);

                JSONArray oSchemaJSON = new JSONArray();
                oFeature.Put("schema", oSchemaJSON);

                // Fields are written in ListHash index order, one name and type pair each.
                for (int i = 0; i < oSchema.size(); i++)
                {
                    string szName = oSchema.getKey(i);
                    string szType = oSchema.get(i);

                    JSONObject oSchemaElement = new JSONObject();
                    oSchemaElement.Put("name", szName);
                    oSchemaElement.Put("type", szType);

                    oSchemaJSON.Put(oSchemaElement);
                }

                using (StreamWriter oFileOut = new StreamWriter(szTable, false))
                {
                    oFileOut.Write(oFeature.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteLayerSchema", oEx); throw oEx; }
        }

        // Add to "point pedigree" fields the additional ones needed
        // for a feature to be editable. These are defined from the
        // Point Editor in TE.
        //
        // Note: if you perform updates on any fields defined in
        // the point pedigree, the layer loader will run the functions
        // that make them required.
        //
        protected void WriteLayerSchemaPedigree(string szMapID, string szLayerID, string szFeatureType)
        {
            try
            {
                string szTable = Path.Combine(Path.Combine(Path.Combine(m_oCache.getLayerDir(szMapID), szLayerID), "table"), szLayerID + ".txt");
                // Reads the table WriteLayerSchema wrote, so in CreateLayer it must run after
                // WriteFeatures.
                JSONObject oFeature = JsonUtils.ParseFile(szTable);
                JSONArray oSchema = JsonUtils.getArray(oFeature, "schema");

                // Maps each existing field name to its index; only presence is checked below.
                ListHash<int> oSchemaHash = new ListHash<int>();

                for (int i = 0; i < oSchema.Length(); i++)
                {
                    string szName = JsonUtils.getString(oSchema.GetJSONObject(i), "name");
                    oSchemaHash.put(szName, i);
                }

                // Add point pedigree fields that are missing.
                //
                string[] aPedigree = { };
                // The checks run in order point, line, poly, so "MultiPoint" gets the point list
                // and "MultiLineString" the line list. A type matching none adds nothing, but the
                // file is still rewritten.
                string szFeatureLC = szFeatureType.ToLower();

                if (szFeatureLC.Contains("point"))
                {
                    aPedigree = new string[] {
                    "Meta_Data", "Created", "Device", "Depth", "Rcvr_Type", "GPS_Date", "GPS_Time", 
                    "Accuracy", "Horz_Prec", "Vert_Accur", "Vert_Prec", "Std_Dev", "Locator", 
                    "Current", "Frequency", "Direction", "Satellites", 
                    "User", "ParentID", "Fix_Type", "Diff_Station", "Diff_Age", "Altitude", "Version",
                    "Antenna", "Method", "Quality_Level", "Accur_Level" };
                }
                else if (szFeatureLC.Contains("line"))
                {
                    aPedigree = new string[] {
                    "Meta_Data", "User", "ParentID", "Version" };
                }
                else if (szFeatureLC.Contains("poly"))
                {
                    aPedigree = new string[] {
                    "Meta_Data", "User", "ParentID", "Version" };
                }

                for (int i = 0; i < aPedigree.Length; i++)
                {
                    // Only missing names are added, all typed as string; existing fields keep
                    // their types, so repeated calls add nothing more.
                    if (!oSchemaHash.containsKey(aPedigree[i]))
                    {
                        JSONObject oElement = new JSONObject();
                        oElement.Put("name", aPedigree[i]);
                        oElement.Put("type", "string");
                        oSchema.Put(oElement);
                    }
                }

                using (StreamWriter oFileOut = new StreamWriter(szTable, false))
                {
                    oFileOut.Write(oFeature.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteLayerSchemaPedigree", oEx); throw oEx; }
        }

        // Create the Layer_XX and Layer_XX.txt, which is the root
        // object for the layer. The table and feature dirs are
        // manually written if they aren't there, this is just a
        // convenience function.
        //
        protected void WriteLayerFolder(string szMapID, string szLayerID)
        {
            try
            {
                // The folder Layer_NNNN and the root file Layer_NNNN.txt sit side by side in the
                // layer directory.
                string szLayer = Path.Combine(m_oCache.getLayerDir(szMapID), szLayerID);
                string szLayerTx = Path.Combine(m_oCache.getLayerDir(szMapID), szLayerID + ".txt");

                // CreateDirectory does nothing for a folder that already exists, so this is
                // harmless on an existing layer. It builds <id>/table/<id>/feature.
                Directory.CreateDirectory(szLayer);

                string szTable = Path.Combine(szLayer, "table");
                Directory.CreateDirectory(szTable);

                string szTableFeature = Path.Combine(szTable, szLayerID);
                Directory.CreateDirectory(szTableFeature);

                string szFeature = Path.Combine(szTableFeature, "feature");
                Directory.CreateDirectory(szFeature);

                // The root file names one vector datasource that shares the layer id.
                JSONObject oFeature = new JSONObject();
                oFeature.Put("id", szLayerID);
                oFeature.Put("name", szLayerID);
                oFeature.Put("datasourceType", "vector");

                JSONArray oArray = new JSONArray();
                JSONObject oElement = new JSONObject();
                oElement.Put("id", szLayerID);
                oArray.Put(oElement);

                oFeature.Put("datasources", oArray);

                JSONArray oBounds = new JSONArray();

                oBounds.Put(-179.9);
                oBounds.Put(-85);
                oBounds.Put(179.9);
                oBounds.Put(85);

                oFeature.Put("bbox", oBounds);

                using (StreamWriter oFileOut = new StreamWriter(szLayerTx, false))
                {
                    oFileOut.Write(oFeature.ToString());
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.WriteLayerFolder", oEx); throw oEx; }
        }

        // ------------------------------
        // Importing datasources into layers
        // ------------------------------

        // Generate list of ImportLayer objects for a request.
        // Shp import is not currently supported.
        //
        protected void GetImportLayers(string szTempDir, List<ImportLayer> aList, JSONObject oArg)
        {
            try
            {
                // "file1" holds the path of the source file, and its extension alone picks the
                // format.
                string szFile1 = JsonUtils.getString(oArg, "file1");
                string szFileSrc = szFile1;

                string szFileTmp = Path.Combine(szTempDir, "a.shp");
                // Lowercasing lets ".KML" and ".Kmz" through; a path with no extension gives ""
                // and throws below.
                string szFileExt = Path.GetExtension(szFile1).ToLower();

                bool bShp = szFileExt.CompareTo(".shp") == 0;
                bool bKml = szFileExt.CompareTo(".kml") == 0;
                bool bKmz = szFileExt.CompareTo(".kmz") == 0;

                if (!bShp && !bKml && !bKmz)
                {
                    throw new Exception("Unsupported import file format: " + szFileExt);
                }

                if (bKml)
                {
                    szFileTmp = Path.Combine(szTempDir, "a.kml");
                }
                else
                {
                    if (bKmz) // Kml zip files
                    {
                        szFileTmp = Path.Combine(szTempDir, "a.kmz");
                    }
                }

                // Later steps use only the temporary copy, never the source path.
                FileUtils.CopyFile(szFileSrc, szFileTmp);

                if (bKmz)
                {
                    // We don't support embedded graphical assets in Kml.
                    //
                    string szSrc = szFileTmp;
                    szFileTmp = Path.Combine(szTempDir, "a.kml");

                    // The Kmz is unpacked into a.kml in the same temporary folder, and from here
                    // on it follows the Kml path.
                    m_oImportKml.GetKmlFromKmz(szTempDir, szSrc, szFileTmp);
                    bKml = true;              // We should now have Kml to parse
                }

                if (bKml)
                {
                    // Each inner list is read as [0] file path, [1] feature type and [2] label.
                    List<List<string>> aFiles = m_oImportKml.SplitKml(szTempDir, szFileTmp);
                    if (aFiles.Count == 0)
                    {
                        // Reached when splitting finds nothing to import.
                        throw new Exception("No kml placemarks found for import. Note, kmz import does not support raster source data.");
                    }

                    for (int i = 0; i < aFiles.Count; i++)
                    {
                        List<string> aFile = aFiles[i];

                        ImportLayer oImport = new ImportLayer();
                        oImport.m_szFile = aFile[0];
                        oImport.m_szFileType = "kml";

                        // Geojson uses same naming semantics
                        // as shapefiles.
                        //
                        oImport.m_szFeatureType = aFile[1];

                        oImport.m_szFeatureLabel = aFile[2];
                        oImport.m_szProjFile = null;
                        aList.Add(oImport);
                    }
                }
                else if (bShp)
                {
                    // Not supported.
                    //
                    throw new Exception("Shapefile import not supported.");
                }

                // Add the user layer for each import layer entry.
                //
                for (int i = 0; i < aList.Count; i++)
                {
                    ImportLayer oImport = aList[i];

                    // Each import layer parses its own UserLayer from the same request, so the
                    // per-layer edits below do not affect one another; each also gets a new global
                    // id.
                    oImport.m_oLayer = UserLayer.fromJSON(oArg);
                    oImport.m_oLayer.m_szID = UidUtils.globalUid();
                    oImport.m_nImportStep = 0;
                    oImport.m_bPublishTE = oImport.m_oLayer.m_bIsPublishedTE;
                    oImport.m_bPublishPM = oImport.m_oLayer.m_bIsPublishedPM;

                    // If the kml source contained multiple types append
                    // the geometry type label to the name, so
                    // that each layer can be distinguished.
                    //
                    if(aList.Count>1)
                    {
                        // For example, a request named "Roads" that splits into two layers gives
                        // "Roads " followed by each layer's label; a single layer keeps the name
                        // as given.
                        oImport.m_oLayer.m_szLayerName = oImport.m_oLayer.m_szLayerName + " " + oImport.m_szFeatureLabel;
                    }
                }
            }
            catch (Exception oEx) { App.e("UserLayerWriter.GetImportLayers", oEx); throw oEx; }
        }
    }
}
