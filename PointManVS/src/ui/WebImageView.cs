/*
 * A Xamarin.Forms view that serves as the native side of an HTML form page: it rewrites the form's
 * HTML file to pull in local stylesheets and scripts, answers the page's requests for draw styles
 * and file metadata, and saves its results. Closing runs in two steps: OnClose stores the
 * completion callback and raises OnSave, and the later onFormSave call either saves asynchronously
 * through SaveImageAsync or finishes at once, then fires OnCloseComplete. onNewFormSketch pushes a
 * BurnMapPage, and its result returns through OnResume to OnBurnMapPageComplete. GPS fixes from
 * the shared GpsReader reach the form through onUpdateGPS and OnUpdateFormGPS while
 * onStartListenGPS/onStopListenGPS hold the reader, and a dialog counter keeps one modal
 * background shown while any dialog is open.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using PointManVS.json;
using PointManVS.model;
using PointManVS.db;
using PointManVS.utils;

namespace PointManVS.ui
{
    /// <summary>
    /// Implements GpsReaderListener so that this view can be passed to GpsReader.start and
    /// PauseFeed and receive fixes in onUpdateGPS.
    /// </summary>
    public class WebImageView : Xamarin.Forms.View, GpsReaderListener
    {
        /// <summary>
        /// The three bindable properties all default to null; Project and Args must be set before
        /// getDrawStyles, getMetaData, onNewFormSketch or a saving onFormSave is used, or those
        /// calls fail inside their try blocks and log the error.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create("Uri", typeof(string), typeof(WebImageView), null);
        public static readonly BindableProperty ProjectProperty = BindableProperty.Create("Project", typeof(ProjectData), typeof(WebImageView), null);
        public static readonly BindableProperty ArgsProperty = BindableProperty.Create("Args", typeof(ImagePageArgs), typeof(WebImageView), null);

        /// <summary>
        /// Callback types the owner hooks up to react to close, save, sketch results, resize, GPS
        /// updates and the tools button; each event field below holds a single delegate and is
        /// invoked only when not null.
        /// </summary>
        public delegate void WebImageView_OnCloseComplete();
        public delegate void WebImageView_OnBurnMapPageComplete(BurnMapPageResult oResult);
        public delegate void WebImageView_OnPageResize();
        public delegate void WebImageView_OnSave();
        public delegate void WebImageView_OnUpdateFormGPS(LocationEx oLocation);
        public delegate void WebImageView_EnableToolsButton(bool bEnable);
        public delegate void WebImageView_OnToolsButton();

        /// <summary>
        /// Single receiver for strings from InvokeAction; RegisterAction replaces it rather than
        /// adding to it.
        /// </summary>
        private Action<string> m_oAction;

        /// <summary>
        /// Stays null until onStartListenGPS fetches the shared reader, and is reset to null when
        /// onStopListenGPS stops a reader that is not connected, so the next start fetches it
        /// again.
        /// </summary>
        public GpsReader m_oGpsReader = null;
        /// <summary>
        /// Guards against starting twice; it becomes true only after the reader has been started or
        /// resumed successfully, and false again in onStopListenGPS.
        /// </summary>
        public bool m_bIsGPSMode = false;
        public WebImageView_OnCloseComplete OnCloseComplete;
        public WebImageView_OnSave OnSave;
        public WebImageView_OnBurnMapPageComplete OnBurnMapPageComplete;
        public WebImageView_OnPageResize OnPageResize;
        public WebImageView_OnUpdateFormGPS OnUpdateFormGPS;
        public WebImageView_EnableToolsButton EnableToolsButton;
        public WebImageView_OnToolsButton OnToolsButton;
        public bool PreserveState { get; set; }
        public WebImageState PreservedSettingsState { get; set; }
        /// <summary>
        /// Number of dialogs open right now; onOpenDlg and onCloseDlg must be called in pairs so
        /// the modal background is hidden only when the last dialog closes.
        /// </summary>
        public int m_nDialogCount = 0;


        /// <summary>
        /// Called when this view becomes active again after another page; only a BurnMapPageResult,
        /// as produced after onNewFormSketch pushed the BurnMapPage, is forwarded, and other result
        /// types or null are ignored.
        /// </summary>
        public void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                App.e("WebImageView.OnResume", "resume");
                if (oPrevPageResult != null)
                {
                    if (oPrevPageResult is BurnMapPageResult)
                        this.OnBurnMapPageComplete?.Invoke((BurnMapPageResult)oPrevPageResult);
                }

            }
            catch (Exception oException)
            {
                App.e("WebImageView.OnResume", oException);
            }
        }

        /// <summary>
        /// Releases the preserved settings state, if any, and clears the save, close and resize
        /// callbacks so they no longer fire once the view is torn down; the other event fields keep
        /// their delegates.
        /// </summary>
        public void OnDestroy()
        {
            if (PreservedSettingsState != null)
                PreservedSettingsState.OnDestroy();

            OnSave = null;
            OnCloseComplete = null;
            OnPageResize = null;
        }

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public ProjectData Project
        {
            get { return (ProjectData)GetValue(ProjectProperty); }
            set { SetValue(ProjectProperty, value); }
        }

        public ImagePageArgs Args
        {
            get { return (ImagePageArgs)GetValue(ArgsProperty); }
            set { SetValue(ArgsProperty, value); }
        }

        public void RegisterAction(Action<string> oCallback)
        {
            m_oAction = oCallback;
        }

        /// <summary>
        /// Forwards page data to the registered callback; it does nothing when no callback is
        /// registered or when the data is null, so the callback never receives null.
        /// </summary>
        public void InvokeAction(string szData)
        {
            if (m_oAction == null)
            {
                return;
            }
            if (szData == null)
            {
                return;
            }
            m_oAction(szData);
        }

        /// <summary>
        /// Closing does not finish here: the callback is only stored, and it fires when onFormSave
        /// later reports the outcome. If no OnSave handler is attached, nothing runs now and the
        /// stored callback waits for a later onFormSave.
        /// </summary>
        public void OnClose(WebImageView_OnCloseComplete fnOnCloseComplete)
        {
            try
            {

                this.OnCloseComplete = fnOnCloseComplete;
                this.OnSave?.Invoke();

            }
            catch (Exception oException)
            {
                App.e("WebImageView.OnClose", oException);
            }
        }

        /// <summary>
        /// szOK is compared as the exact string "true"; any other value, including null, skips
        /// saving and closes straight away. The state, form data, annotation JSON and note are
        /// passed on unchanged to SaveImageAsync along with the current Args.
        /// </summary>
        public void onFormSave(WebImageState oState, string szOK, string szFormData, string szAnnotationsJson, string szNote)
        {
            try
            {
                if (szOK == "true")
                {
                    var oTask = new SaveImageAsync(
                        oState,
                        Args,
                        szFormData,
                        szAnnotationsJson,
                        szNote,
                        (AsyncTask oSource, bool bResult) =>
                        {
                            // On success the close finishes; on failure OnCloseComplete is not
                            // called, so the view stays open and the user gets a toast and an
                            // error sound instead.
                            if (bResult)
                            {
                                this.OnCloseComplete?.Invoke();
                            }
                            else
                            {
                                Toast.Show(App.r("txt_no_save"));
                                App.PlaySound(App.SOUND_ERROR);
                            }
                        }
                    );
#pragma warning disable 4014
                    oTask.Execute();
#pragma warning restore 4014
                }
                else
                {
                    this.OnCloseComplete?.Invoke();
                }
            }
            catch (Exception oException)
            {
                App.e("WebImageView.onFormSave", oException);
            }
        }

        /// <summary>
        /// Builds the style list for the drawing tools: a "Default" red entry always comes first,
        /// then one entry per project draw style, with each name taken from the style ID and its
        /// stroke color turned into an HTML color string. With four project styles, one of them
        /// flagged m_bIsStyleAwsDD, the array holds four entries: Default plus three.
        /// </summary>
        public JSONArray getDrawStyles()
        {
            try
            {
                JSONArray oStyles = new JSONArray();
                JSONObject oDefault = new JSONObject();
                oDefault.Put("name", "Default");
                oDefault.Put("color", "#ff0000");
                oStyles.Add(oDefault);
                ListHash<GeoStyle> oHash = Project.getDrawStyleHash();
                for (int i = 0; i < oHash.size(); i++)
                {
                    GeoStyle oStyle = oHash.get(i);
                    // Styles carrying this flag are left out of the list sent to the page.
                    if (oStyle.m_bIsStyleAwsDD)
                        continue;
                    JSONObject oItem = new JSONObject();
                    oItem.Put("name", oStyle.m_szID);
                    oItem.Put("color", Annotation.ToHtmlColor(oStyle.m_nLineStrokeColor));
                    oStyles.Add(oItem);
                }
                return oStyles;
            }
            catch (Exception oException)
            {
                App.e("WebImageView.getDrawStyles", oException);
            }
            // Reached only when an exception was caught, for example when Project is null, so
            // callers must handle a null array.
            return null;
        }


        /// <summary>
        /// Asks the app data writer to fill an empty JSON object with metadata for the file that
        /// Args identifies by index and data; returns null if that fails.
        /// </summary>
        public JSONObject getMetaData()
        {
            try
            {
                AppDataWriter oAppWriter = AppData.get().getAppDataWriter();
                JSONObject oMetaData = new JSONObject();
                oAppWriter.GetFileMetaData(Args.m_nFileIndex, oMetaData, Args.m_oData);
                return oMetaData;
            }
            catch (Exception oException)
            {
                App.e("WebImageView.getMetaData", oException);
            }
            return null;
        }

        /// <summary>
        /// Opens the map page in form mode so a sketch can be drawn for one form field. The
        /// callback name, annotation ID, field ID and size travel in BurnMapPageArgs and come back
        /// with the BurnMapPageResult that OnResume forwards to OnBurnMapPageComplete.
        /// </summary>
        public void onNewFormSketch(String szCallback, String szAnnID, String szFieldID, double dWidth, double dHeight, String szMapType, String szTempDir)
        {
            try
            {
                App oApp = App.get();
                AppData oAppData = AppData.get();
                AppDataReader oAppReader = oAppData.getAppDataReader();
                String szCacheTopDir = oAppData.getTopCacheDir();
                BurnMapPageArgs oArgs = new BurnMapPageArgs();
                oArgs.m_oProject = Project;
                oArgs.m_szMapType = szMapType;
                oArgs.m_szCallback = szCallback;
                oArgs.m_bIsForm = true;
                oArgs.m_szFieldID = szFieldID;
                oArgs.m_dWidth = dWidth;
                oArgs.m_dHeight = dHeight;
                oArgs.m_szAnnID = szAnnID;
                // A fresh local UID gives every sketch its own JPEG name in the temp directory, so
                // repeated sketches do not overwrite each other.
                String szFilename = "IMG_" + UidUtils.localUid() + ".jpg";
                oArgs.m_szDataFile = Path.Combine(szTempDir, szFilename);

                oApp.push(new BurnMapPage(oApp, oArgs));
            }
            catch (Exception oException)
            {
                App.e("JSBridge.onNewFormSketch", oException);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or see its failures; every error is caught and
        /// logged here. The 250 ms delay runs before the lock, so the state checks see whatever was
        /// set during that wait.
        /// </summary>
        public async void onStartListenGPS()
        {
            try
            {
                await Task.Delay(250);
                // The lock on this instance orders this method against onStopListenGPS so the
                // reader and the mode flag change together.
                lock (this)
                {
                    if (m_bIsGPSMode)
                    {
                        App.e("WebMapView.onStartListenGPS", "Already in GPS Mode!");
                        return;
                    }
                    if (m_oGpsReader == null)
                        m_oGpsReader = GpsReader.get();
                    // A reader that is still connected was only paused by an earlier stop, so its
                    // feed is resumed for this listener; otherwise the reader is started fresh.
                    if (m_oGpsReader.isConnected())
                    {
                        App.e("PointManMapActivity.onStartListenGPS", "from pause");
                        if (!m_oGpsReader.PauseFeed(false, this))
                        {
                            Toast.Show(App.r(""));
                            // Throwing here skips setting m_bIsGPSMode, so the view remains out of
                            // GPS mode and a later call may try again.
                            throw new Exception("Failed to restart GPS reader.");
                        }
                    }
                    else
                    {
                        App.e("PointManMapActivity.onStartListenGPS", "from start");
                        if (!m_oGpsReader.start(this))
                        {
                            Toast.Show(App.r(""));
                            throw new Exception("Failed to start GPS reader.");
                        }
                    }
                    m_bIsGPSMode = true;
                }
            }
            catch (Exception oException)
            {
                App.e("WebImageView.onStartListenGPS", oException);
            }
        }

        /// <summary>
        /// Returns false only when an exception was caught; in every other case it returns true,
        /// even when no reader was ever obtained.
        /// </summary>
        public bool onStopListenGPS()
        {
            try
            {
                lock (this)
                {
                    if (m_oGpsReader != null)
                    {
                        // A connected reader is paused and kept for a quick resume; one that is
                        // not connected is stopped and dropped.
                        if (m_oGpsReader.isConnected())
                        {
                            m_oGpsReader.PauseFeed(true, this);
                        }
                        else
                        {
                            m_oGpsReader.stop();
                            m_oGpsReader = null;
                        }
                    }
                    m_bIsGPSMode = false;
                }
            }
            catch (Exception oException)
            {
                App.e("WebImageView.onStopListenGPS", oException);
                return false;
            }
            return true;
        }

        // GpsReaderListener interface
        public void onUpdateGPS(LocationEx oLocation)
        {
            if (this.OnUpdateFormGPS != null)
            {
                this.OnUpdateFormGPS(oLocation);
            }
        }

        /// <summary>
        /// Only the change from zero to one open dialog shows the modal background; for example,
        /// opening two dialogs shows it once, on the first.
        /// </summary>
        public void onOpenDlg()
        {
            m_nDialogCount++;
            if (m_nDialogCount == 1)
                ModalBg.Show();
        }

        /// <summary>
        /// The background is hidden when the count falls below one; after two opens and two closes
        /// the counts go 2, 1, 0, and only the last close hides it.
        /// </summary>
        public void onCloseDlg()
        {
            m_nDialogCount--;
            if (m_nDialogCount < 1)
                ModalBg.Hide();
        }

        /// <summary>
        /// Copies the HTML source line by line into szDstFile, adding and patching lines on the
        /// way, and returns the destination path. The AWS layout has its own rules in BuildFileAws.
        /// If an exception occurs, the path is still returned, and the file may then be missing or
        /// partly written.
        /// </summary>
        public String BuildFile(String szSrcFile, String szDstFile)
        {
            try
            {
                if (AppData.get().isAWS())
                {
                    return this.BuildFileAws(szSrcFile, szDstFile);
                }
                using (StreamReader oSrcReader = new StreamReader(szSrcFile))
                {
                    using (StreamWriter oDstWriter = new StreamWriter(szDstFile))
                    {
                        String szLine;
                        while ((szLine = oSrcReader.ReadLine()) != null)
                        {
                            // Matches are exact, so a line with extra spaces or other text is
                            // copied unchanged; the added tags are written before the closing tag
                            // because every branch falls through to write szLine at the bottom.
                            if (szLine == "</head>")
                            {
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/font_ax.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/ios.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/ui-darkness/jquery-ui-1.12.1.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"js/kendoui/styles/kendo.common.min.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"js/kendoui/styles/kendo.custom.min.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/mapte.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/form.css\" />");
                                oDstWriter.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\" />");
                            }
                            else if (szLine == "</body>")
                            {
                                // The scripts are written in this order before the closing body
                                // tag, with common.js, underscore and jQuery first and then jQuery
                                // UI, followed by the files that build on them.
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/libs/common.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/libs/underscore-min.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/jquery-ui-1.12.1/js/jquery-1.12.4.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/jquery-ui-1.12.1/js/jquery-ui-1.12.1.min.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/ios.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/kendoui/js/kendo.ps.min.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/quatatoapi.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/geoutils.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte_signaturedlg.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte_openfiledlg.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte_formfieldgpsdlg.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/form_include.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/form_toolbar.js\"></script>");
                            }
                            else if (szLine == "function onResizeWindow()")
                            {
                                // Writes an empty onResizeWindow and renames the page's own
                                // function to dontResizeWindow, so its body is still emitted but
                                // calls to onResizeWindow do nothing.
                                oDstWriter.WriteLine("function onResizeWindow() { }");
                                szLine = "function dontResizeWindow()";

                            }
                            else if (szLine.Contains("o.attr('checked')"))
                            {
                                // In jQuery, attr('checked') reads the HTML attribute, while
                                // is(':checked') reports the box's current checked state.
                                szLine = szLine.Replace("o.attr('checked')", "o.is(':checked')");
                            }
                            else if (szLine.Contains("'input[name=' + this.name + '][value=' + value + ']'"))
                            {
                                // Quotes the attribute values in the generated selector so that
                                // names or values with spaces or special characters still form a
                                // valid selector. Because the checks form an else-if chain, a line
                                // matching an earlier pattern gets only that earlier rewrite.
                                szLine = szLine.Replace("'input[name=' + this.name + '][value=' + value + ']'", "\"input[name = '\" + this.name + \"'][value = '\" + value + \"']\"");
                            }
                            oDstWriter.WriteLine(szLine);
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                App.e("JSBridge.BuildFile", oException);
            }
            return szDstFile;
        }

        /// <summary>
        /// Same copy and patch as BuildFile, with different markers for the AWS layout: the scripts
        /// go before a line containing the "script includes" comment rather than before the closing
        /// body tag, and the onResizeWindow match uses Contains on the signature with its opening
        /// brace.
        /// </summary>
        public String BuildFileAws(String szSrcFile, String szDstFile)
        {
            try
            {
                using (StreamReader oSrcReader = new StreamReader(szSrcFile))
                {
                    using (StreamWriter oDstWriter = new StreamWriter(szDstFile))
                    {
                        String szLine;
                        while ((szLine = oSrcReader.ReadLine()) != null)
                        {
                            if (szLine == "</head>")
                            {
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/font_ax.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/ios.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/ui-darkness/jquery-ui-1.12.1.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"js/kendoui/styles/kendo.common.min.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"js/kendoui/styles/kendo.custom.min.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/mapte.css\" />");
                                oDstWriter.WriteLine("<link rel=\"stylesheet\" href=\"css/form.css\" />");
                                oDstWriter.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\" />");
                            }
                            else if (szLine.Contains("<!-- script includes"))
                            {
                                // The comment line that marks the spot is written after these
                                // scripts, since it falls through to the final WriteLine.
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/libs/common.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/libs/underscore-min.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/jquery-ui-1.12.1/js/jquery-1.12.4.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/jquery-ui-1.12.1/js/jquery-ui-1.12.1.min.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/ios.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/kendoui/js/kendo.ps.min.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/quatatoapi.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/geoutils.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte_signaturedlg.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte_openfiledlg.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/mapte_formfieldgpsdlg.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/form_include.js\"></script>");
                                oDstWriter.WriteLine("<script type=\"text/javascript\" src=\"js/form_toolbar.js\"></script>");
                            }
                            else if (szLine.Contains("function onResizeWindow() {"))
                            {
                                oDstWriter.WriteLine("function onResizeWindow() { }");
                                // The opening brace stays on the renamed line because the matched
                                // line carries the start of the function body.
                                szLine = "function dontResizeWindow() {";
                            }
                            else if (szLine.Contains("o.attr('checked')"))
                            {
                                szLine = szLine.Replace("o.attr('checked')", "o.is(':checked')");
                            }
                            else if (szLine.Contains("'input[name=' + this.name + '][value=' + value + ']'"))
                            {
                                szLine = szLine.Replace("'input[name=' + this.name + '][value=' + value + ']'", "\"input[name = '\" + this.name + \"'][value = '\" + value + \"']\"");
                            }
                            oDstWriter.WriteLine(szLine);
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                App.e("JSBridge.BuildFileAws", oException);
            }
            // As in BuildFile, the destination path is returned even when copying failed and was
            // only logged.
            return szDstFile;
        }
    }
}
