/*
 * Saves an edited image or a native form, with its annotations, for one placemark as an AsyncTask.
 * OnPreExecute shows a "Saving" dialog, RunInBackground does the writes, and OnPostExecute hides
 * the dialog, records the result and calls the callback. The annotations JSON is parsed once; the
 * form branch attaches the annotations to the JdfForm and the image branch attaches them to the
 * placemark's file entry. For forms, the web form's field values become an export list that is
 * written to a DTO JSON or XML field file, to the JDF, to the feature row and to a form data
 * record. Images only update the feature row, plus a new map file when the image is new.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

using PointManVS.db;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.ui
{
    public class SaveImageAsync : AsyncTask
    {
        /// <summary>
        /// Created in OnPreExecute and cleared in OnPostExecute; it stays null if the constructor
        /// threw, which is why OnPostExecute checks it before hiding.
        /// </summary>
        protected ProgressDlg m_oProgDlg;

        /// <summary>
        /// Supplies the JdfForm, the temp directory and the native page locations, which are read
        /// only in the form branch.
        /// </summary>
        protected WebImageState m_oState;
        protected ImagePageArgs m_oArgs;
        /// <summary>
        /// JSON array of field records from the web form, parsed by getExportList and read only
        /// when m_oArgs.m_bIsForm is set.
        /// </summary>
        protected string m_szFormData;
        /// <summary>
        /// Parsed by ParseMeta in both branches; the resulting annotations go either to the form or
        /// to the placemark's file entry.
        /// </summary>
        protected string m_szAnnotationsJson;
        /// <summary>
        /// Stored as the "note" extra property, and only in the image branch.
        /// </summary>
        protected string m_szNote;

        /// <summary>
        /// fnCallback is held by the base class and called from OnPostExecute as m_oCallbackFn with
        /// the save result.
        /// </summary>
        public SaveImageAsync(WebImageState oState, ImagePageArgs oArgs, string szFormData, string szAnnotationsJson, string szNote, AsyncTask_onComplete fnCallback) : base(fnCallback)
        {
            m_oArgs = oArgs;
            m_oState = oState;
            m_szFormData = szFormData;
            m_szAnnotationsJson = szAnnotationsJson;
            m_szNote = szNote;
        }

        /// <summary>
        /// An exception here is caught, so m_oProgDlg may be left null.
        /// </summary>
        protected override void OnPreExecute()
        {
            try
            {
                m_oProgDlg = new ProgressDlg();
                m_oProgDlg.Show("Saving");
            }
            catch (Exception e)
            {
                App.e("SaveImageAsync.OnPreExecute", e);
            }
        }

        protected override bool RunInBackground()
        {
            try
            {
                AppData dm = AppData.get();
                string szCacheDir = dm.getTopCacheDir();

                AppDataReader dr = dm.getAppDataReader();
                AppDataWriter dw = dm.getAppDataWriter();

                // The source is found by the placemark's table ID, and the project's own source is
                // used when that table has none, so the writes below still have a target.
                GeoSource oDataSource = m_oArgs.m_oProject.getSource(m_oArgs.m_oData.m_szTableID);
                if (oDataSource == null)
                {
                    oDataSource = m_oArgs.m_oProject.getProjectSource();
                }

                // This placemark is only a container: ParseMeta fills it from the annotations
                // JSON, and getAnnotations then pulls the annotation list back out.
                PlaceMarkData oTempAnnotation = new PlaceMarkData();
                Dictionary<int, ListHash<string>> oTableMapMetaExport = new Dictionary<int, ListHash<string>>();
                dr.ParseMeta(m_szAnnotationsJson, oTempAnnotation, oTableMapMetaExport, m_oArgs.m_bIsForm);
                List<Annotation> aAnnotations = oTempAnnotation.getAnnotations(-1);

                if (m_oArgs.m_bIsForm)
                {
                    //Native Forms..
                    JdfForm oJDF = m_oState.m_oJdfForm;

                    //Get Form Data from the webview
                    ListHash<string> aExportList = new ListHash<string>();
                    // Both lists are keyed by the field name: aExportList holds only the value,
                    // and aExportFieldList holds the whole field record with its type and subtype.
                    ListHash<JSBridgeField> aExportFieldList = new ListHash<JSBridgeField>();
                    // One local UID names both temp files, so the XML or DTO file and the JDF pair
                    // up as DOC_<uid>.xml and DOC_<uid>.jdf in m_oTempDir.
                    string szFileUID = UidUtils.localUid();
                    string szXmlFilename = "DOC_" + szFileUID + ".xml";
                    string szJdfFilename = "DOC_" + szFileUID + ".jdf";
                    string szXmlFile = System.IO.Path.Combine(m_oState.m_oTempDir, szXmlFilename);
                    string szJdfFile = System.IO.Path.Combine(m_oState.m_oTempDir, szJdfFilename);
                    getExportList(m_szFormData, aExportList, aExportFieldList);

                    //save the design file if it is a new form..
                    string szFormNotes = aExportList.get("Form_Status");
                   
                    // The Form_Status field becomes the form notes; when it is missing, an empty
                    // string is used so UpdateFormData gets a value.
                    if (szFormNotes == null) szFormNotes = "";

                    // In AWS mode the XML path receives a DTO JSON file instead. A failure throws,
                    // the catch below turns it into false, and nothing is stored.
                    if (dm.isAWS())
                    {
                        // writeAwsFormDtoFile reads m_oFileList.get(nFileIndex), so this path
                        // depends on the index pointing into the file list.
                        if (!writeAwsFormDtoFile(szXmlFile, oJDF, m_oArgs.m_nFileIndex, m_oArgs.m_oData))
                            throw new Exception("Failed to write aws form dto file on form save.");
                    }
                    else
                    {
                        //Write out the XML file to be used by the tcLapse..
                        writePdfXmlFile(szXmlFile, aExportFieldList);
                    }
                    //save the field list..
                    oJDF.setFields(aExportList);
                    // The fields and annotations must be set before Save, or the JDF written next
                    // would lack them.
                    oJDF.setAnnotations(aAnnotations, m_oState.m_oNativePageLocs, m_oState.m_oTempDir);

                    //write out the edited jdf file...
                    oJDF.Save(szJdfFile);

                    //now save them..
                    string szFileID;
                    string szFormName;
                    string szMasterFormID;

                    // A non-negative index picks an entry from the placemark's file list. A
                    // negative index falls back to the placemark's own "File ID", "File" and
                    // "MasterFormID" properties.
                    if (m_oArgs.m_nFileIndex >= 0)
                    {
                        PlaceMarkFile oFile = m_oArgs.m_oData.m_oFileList.get(m_oArgs.m_nFileIndex);
                        szFileID = oFile.m_szFileID;
                        szFormName = oFile.m_szFileName;
                        szMasterFormID = oFile.m_szMasterFormID;
                    }
                    else
                    {
                        szFileID = m_oArgs.m_oData.getProperty("File ID");
                        szFormName = m_oArgs.m_oData.getProperty("File");
                        szMasterFormID = m_oArgs.m_oData.getProperty("MasterFormID");
                    }
                    string szPlaceMarkID = m_oArgs.m_oData.m_szPlaceMarkID;
                    string szFormInstanceID = szFileID; //we can reuse the ID since this is a natively created form.. and is part of the placemark output..
                    // The predata ID is read with the same file index, so it comes from the same
                    // file slot as the names above.
                    string szFormDataID = m_oArgs.m_oData.getMetaExtraProperty(m_oArgs.m_nFileIndex, "form_predata_id");

                    //Update map file...
                    if(szFormName.EndsWith(".pdf"))
                    {
                        //we need to change the extension.. and set map file...
                        szFormName = System.IO.Path.ChangeExtension(szFormName, ".jdf");
                        //update the placemark data..
                        m_oArgs.m_oData.setProperty("File", szFormName);
                    }

                    //update the data in the database first..
                    JSONObject oSave = dw.WriteJSON(oDataSource, m_oArgs.m_oData);

                    // oSave was built after the "File" rename, so the feature row written below
                    // carries the .jdf name. The JDF is stored as text/plain, either as a new map
                    // file or over the existing one.
                    if (m_oArgs.m_bImageIsNewAlwaysSave)
                    {
                        //need to save a new file to the db..
                        if (dm.NewMapFile(oDataSource, szFileID, szFormName, szJdfFile, "text/plain", false, null) == null)
                            return false;
                    }
                    else
                    {
                        if (dm.UpdateMapFile(oDataSource, szFileID, szFormName, szJdfFile, "text/plain", false, null) == null)
                            return false;
                    }

                    // Links the map, master form, placemark and form instance to the XML or DTO
                    // file and the notes. Each store returns false on a null result, which skips
                    // the later stores, and earlier writes stay in place.
                    if (dm.UpdateFormData(oDataSource.m_szMapID, szMasterFormID, szPlaceMarkID, szFormInstanceID, szXmlFile, szFormDataID, szFormNotes, false, null) == null)
                        return false;
                    //now save the feature data..
                    if (dm.UpdateTableFeature(oDataSource, m_oArgs.m_oData.m_szPlaceMarkID, oSave, false, null) == null)
                        return false;
                }
                else
                {
                    //Normal Image Files..
                    App.e("SaveImageAsync.doInBackground", "is new: " + m_oArgs.m_bImageIsNewAlwaysSave.ToString());

                    string szFileID, szFileName;
                    // The annotations are put on the file entry before WriteJSON below, so the
                    // saved feature carries them.
                    m_oArgs.m_oData.setAnnotations(m_oArgs.m_nFileIndex, aAnnotations);

                    if (m_oArgs.m_nFileIndex >= 0)
                    {
                        PlaceMarkFile oFile = m_oArgs.m_oData.m_oFileList.get(m_oArgs.m_nFileIndex);
                        szFileID = oFile.m_szFileID;
                        szFileName = oFile.m_szFileName;
                    }
                    else
                    {
                        szFileID = m_oArgs.m_oData.getProperty("File ID");
                        szFileName = m_oArgs.m_oData.getProperty("File");
                    }

                    // Only a new image uploads the JPEG from m_szDataFile; an existing image only
                    // gets its feature row rewritten.
                    if (m_oArgs.m_bImageIsNewAlwaysSave)
                    {
                        //need to save a new file to the db..
                        if (dm.NewMapFile(oDataSource, szFileID, szFileName, m_oArgs.m_szDataFile, "image/jpeg", false, null) == null)
                            return false;
                    }

                    //now save the feature data..
                    m_oArgs.m_oData.setMetaExtraProperty(m_oArgs.m_nFileIndex, "note", m_szNote);

                    // The note is set just above, so this JSON includes it.
                    JSONObject oSave = dw.WriteJSON(oDataSource, m_oArgs.m_oData);
                    if (dm.UpdateTableFeature(oDataSource, m_oArgs.m_oData.m_szPlaceMarkID, oSave, false, null) == null)
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception in either branch is handed to App.e and the task reports false.
                App.e("SaveImageAsync.doInBackground", e);
            }
            return false;
        }
        /// <summary>
        /// Turns each record of the JSON array into a JSBridgeField from its name, type, subtype
        /// and value, and puts it under its name in both lists. For example,
        /// [{"name":"Form_Status","type":"text","value":"Done"}] gives aExportList "Form_Status" →
        /// "Done". A parse error or a non-array top level is caught, and any records added before
        /// it stay in the lists.
        /// </summary>
        public void getExportList(string szJson, ListHash<string> aExportList, ListHash<JSBridgeField> aExportFieldList)
        {
            try
            {
                JSONTokener oToker = new JSONTokener(szJson);
                JSONArray oData = (JSONArray)oToker.NextValue();
                for (int i = 0; i < oData.Length(); i++)
                {
                    JSBridgeField oField = new JSBridgeField();
                    JSONObject oRecord = oData.GetJSONObject(i);
                    oField.m_szID = JsonUtils.getString(oRecord, "name");
                    oField.m_szType = JsonUtils.getString(oRecord, "type");
                    oField.m_szSubType = JsonUtils.getString(oRecord, "subtype");
                    oField.m_szValue = JsonUtils.getString(oRecord, "value");
                    aExportList.put(oField.m_szID, oField.m_szValue);
                    aExportFieldList.put(oField.m_szID, oField);
                }
            }
            catch (Exception e)
            {
                App.e("JSBridge.getExportList", e);
            }
        }
        /// <summary>
        /// Loads an XML field file with XmlResolver set to null, so no external resources are
        /// resolved. It requires a root &lt;fields&gt; element and passes each child's
        /// xfdf:original attribute and text to App.e. A missing root throws, and that exception is
        /// caught by the handler below.
        /// </summary>
        protected void readPdfXmlFile(string szFile)
        {
            try
            {
                XmlDocument oXml = new XmlDocument();
                oXml.XmlResolver = null;
                oXml.Load(szFile);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(oXml.NameTable);
                nsmgr.AddNamespace("xfdf", "http://ns.adobe.com/xfdf-transition/");
                XmlNode oEntries = oXml.SelectSingleNode("/fields", nsmgr);
                if (oEntries == null)
                {
                    throw new Exception("Invalid xml file argument.");
                }
                foreach (XmlNode oEntry in oEntries.ChildNodes)
                {
                    XmlAttribute oOriginal = oEntry.Attributes["xfdf:original"];
                    if (oOriginal != null)
                    {
                        string szID = oOriginal.Value;
                        string szValue = oEntry.InnerText;
                        App.e("JSBridge.readPdfXmlFile", szID + ": " + szValue);
                    }
                }
            }
            catch (Exception e)
            {
                App.e("JSBridge.readPdfXmlFile", e);
            }
        }
        /// <summary>
        /// Builds a JSON DTO that ties the form instance to its template layer, feature layer,
        /// feature, project, form and file, with the geometry from WriteFeature's "geometry" child,
        /// and writes it to szFile. Unlike RunInBackground, there is no project-source fallback
        /// here: when either source is null it returns false, and the caller turns that into an
        /// exception.
        /// </summary>
        protected bool writeAwsFormDtoFile(string szFile, JdfForm oForm, int nFileIndex, PlaceMarkData oData)
        {
            try
            {
                PlaceMarkFile oInstance = oData.m_oFileList.get(nFileIndex);
                AppDataWriter oWriter = AppData.get().getAppDataWriter();
                GeoSource oDataSource = m_oArgs.m_oProject.getSource(oData.m_szTableID);
                GeoSource oSourceTemplate = m_oArgs.m_oProject.getAwsFormSource(oInstance.m_szMasterFormID);
                if (oDataSource == null || oSourceTemplate == null)
                    return false;
                JSONObject oFeature = oWriter.WriteFeature(oDataSource, oData);
                JSONObject oGeom = JsonUtils.getChild(oFeature, "geometry");

                JSONObject oDto = new JSONObject();
                oDto.Put("id", oInstance.m_szHtmlFormID);
                oDto.Put("layerId", oSourceTemplate.m_szTableID);
                oDto.Put("featureLayerId", oDataSource.m_szTableID);
                oDto.Put("featureId", oData.m_szPlaceMarkID);
                oDto.Put("projectId", m_oArgs.m_oProject.m_szUUID);
                oDto.Put("formId", oInstance.m_szMasterFormID);
                oDto.Put("fileId", oInstance.m_szFileID);
                oDto.Put("geometry", oGeom);

                return JsonUtils.WriteToFile(oDto, szFile);
            }
            catch(Exception e)
            {
                App.e("SaveImageAsync.writeAwsFormDtoFile", e);
            }
            return false;
        }
        /// <summary>
        /// Writes a &lt;fields&gt; root that declares the xfdf prefix, then one element per kept
        /// field, with xfdf:original holding the real field name and the text holding its value.
        /// For the list [FormFx, name(text), agree(checkbox), site(subtype photo), comment(text)],
        /// it skips FormFx and site and writes TextField0 for name, CheckBox0 for agree and
        /// TextField1 for comment.
        /// </summary>
        protected bool writePdfXmlFile(string szFile, ListHash<JSBridgeField> aList)
        {
            try
            {
                int nCksIndex = 0;
                int nTxtIndex = 0;

                int nCount = aList.size();

                XmlWriterSettings settings = new XmlWriterSettings();
                // UTF8Encoding(false) writes the file without a byte order mark.
                settings.Encoding = new System.Text.UTF8Encoding(false);

                using (XmlWriter oXml = XmlWriter.Create(szFile, settings))
                {
                    oXml.WriteStartDocument();
                    oXml.WriteStartElement("fields");
                    oXml.WriteAttributeString("xmlns", "xfdf", null, "http://ns.adobe.com/xfdf-transition/");

                    for (int i = 0; i < nCount; i++)
                    {
                        JSBridgeField oField = aList.get(i);

                        string szName = "Unkown";
                        string szOriginal = oField.m_szID;

                        //skip map & photo fields
                        if ("FormFx".CompareTo(szOriginal) == 0) continue;

                        // A null subtype does not match, because "map".CompareTo(null) is
                        // non-zero, so such a field is still written.
                        if (
                            "map".CompareTo(oField.m_szSubType) == 0 ||
                            "photo".CompareTo(oField.m_szSubType) == 0
                            ) continue;

                        string szValue = oField.m_szValue;

                        // Checkboxes and all other types have separate counters, and a counter
                        // advances only for a field that is actually written.
                        if ("checkbox".CompareTo(oField.m_szType) == 0)
                        {
                            szName = "CheckBox" + nCksIndex.ToString();
                            nCksIndex++;
                        }
                        else
                        {
                            szName = "TextField" + nTxtIndex.ToString();
                            nTxtIndex++;
                        }

                        oXml.WriteStartElement(szName);
                        oXml.WriteAttributeString("xfdf", "original", null, szOriginal);
                        oXml.WriteString(szValue);
                        oXml.WriteEndElement();
                    }
                    oXml.WriteEndElement();
                    oXml.WriteEndDocument();
                }

                return true;
            }
            catch (Exception e)
            {
                App.e("SaveImageAsync.writePdfXmlFile", e);
            }
            return false;
        }

        /// <summary>
        /// The result goes into m_oArgs.m_bWasSaved before the callback runs, so the callback can
        /// read it; a failed save also shows a "Save Failed" toast.
        /// </summary>
        protected override void OnPostExecute(bool bResult)
        {
            try
            {
                if (m_oProgDlg != null)
                    m_oProgDlg.Hide();
                m_oProgDlg = null;

                if (!bResult)
                {
                    Toast.Show("Save Failed");
                }

                m_oArgs.m_bWasSaved = bResult;

                if (m_oCallbackFn != null)
                {
                    m_oCallbackFn(this, bResult);
                }
            }
            catch (Exception e)
            {
                App.e("SaveImageAsync.OnPostExecute", e);
            }
        }
    }
}
