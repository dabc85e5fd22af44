/*
 * Shows one attached record file (a form, a PDF document or a photo) in a WebImageView under an
 * action bar that has a hidden Tools button and a Close button. The constructor builds only the
 * header. The first OnResume starts a LoadImageAsync task that finds the record's source and file
 * identity, fetches the file into fixed cache paths and writes those paths into the shared
 * ImagePageArgs. Its callback reaches OnLoadComplete, which on success adds the view and footer,
 * sets m_bLoaded and sizes them; on failure the page pops itself.
 */
using System;
using Xamarin.Forms;
using System.IO;
using Xamarin.Essentials;

using PointManVS.ui;
using PointManVS.utils;
using PointManVS.db;
using PointManVS.model;

namespace PointManVS
{
    /////////////////////////////////////////////////////////////////////////////////
    /// 
    /// class ImagePage
    /// 
    /////////////////////////////////////////////////////////////////////////////////

    public class ImagePage : BasePage
    {
        /// <summary>
        /// Created by BuildLayout but attached to m_oPage only after a successful load, between the
        /// action bar and the footer.
        /// </summary>
        protected WebImageView m_oWebImageView = null;
        protected App m_oApp = null;
        /// <summary>
        /// Shared with the view and the load task: LoadImageAsync writes m_szDataFile and
        /// m_szHtmlFile into it, and OnCloseComplete reads m_bWasSaved from it to choose the page
        /// result.
        /// </summary>
        protected ImagePageArgs m_oArgs = null;

        /// <summary>
        /// Set only by a successful OnLoadComplete. It decides whether OnResume loads or resumes
        /// the view, and it lets OnResize size the view and footer only once they exist.
        /// </summary>
        protected bool m_bLoaded = false;

        protected StackLayout m_oPage = null;
        /// <summary>
        /// Null until OnLoadComplete creates it, which is why OnResize touches it only while
        /// m_bLoaded is set.
        /// </summary>
        protected StackLayoutEx m_oFooter = null;        // Footer
        /// <summary>
        /// Created only on iOS; OnResize applies the side paddings only when this is non-null.
        /// </summary>
        protected ScrollView m_oSoftKeyboard = null;     // Iphone Soft Keyboard

        /// <summary>
        /// The button and its separator both start hidden and are shown or hidden together by
        /// EnableToolsButton, which is handed to the view as a delegate.
        /// </summary>
        protected ButtonEx  m_oToolsBtn = null;          //////////////////////////
        protected Image     m_oToolsSeperator = null;     // for hiding tools button


        /////////////////////////////////////////////////////////////////////////
        // Constructor

        public ImagePage(App oApp, ImagePageArgs oArgs)
        {
            try
            {
                m_oApp = oApp;
                m_oArgs = oArgs;

                // The layout is built before the top padding is set; the padding reserves
                // GetStatusPadding above the content, and OnResize recomputes it later.
                RelativeLayout oPage = BuildLayout();
                Padding = new Thickness(0, GetStatusPadding(), 0, 0);
                Content = oPage;
            }
            catch (Exception e)
            {
                App.e("ImagePage.ImagePage", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // BuildLayout

        public RelativeLayout BuildLayout()
        {
            // Returns the root layout, or null if any step throws; in that case the constructor
            // assigns null as Content.
            try
            {
                // The image view

                m_oWebImageView = new WebImageView()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Project = m_oArgs.m_oProject,
                    Args = m_oArgs,
                    PreserveState = true,
                    EnableToolsButton = EnableToolsButton
                };

                // The action bar

                m_oToolsBtn = new ButtonEx()
                {
                    Text = App.r("menu_tools"),
                };
                // Clicks are forwarded to the view's OnToolsButton. The button stays hidden until
                // the view calls the EnableToolsButton delegate given to it above.
                m_oToolsBtn.Clicked += OnToolsButtonClicked;
                m_oToolsBtn.IsVisible = false;
                ButtonEx oCloseButton = new ButtonEx()
                {
                    Text = App.r("menu_close")
                };
                oCloseButton.Clicked += OnCloseButtonClicked;

                ButtonEx oImage = new ButtonEx()
                {
                    ImageRC = "ic_image_viewer_btn.png",
                    ImagePressedRC = "ic_image_viewer_btn.png"
                };

                StackLayoutEx oActionBar = BuildActionBar(
                    oImage, m_oArgs.m_szTitle, null,
                    m_oToolsBtn, oCloseButton);
                // The separator returned for the Tools button is kept so EnableToolsButton can
                // hide and show it with the button.
                m_oToolsSeperator = GetSeperator( oActionBar, m_oToolsBtn);
                m_oToolsSeperator.IsVisible = false;

                // Holds only the action bar for now. The image view and the footer are appended
                // after loading, so the stack order is bar, view, footer, with 1 unit of spacing.
                m_oPage = new StackLayout()
                {
                    BackgroundColor = Color.FromRgb(0x56, 0x56, 0x56),
                    Spacing = 1
                };

                m_oPage.Children.Add(oActionBar);

                // Compose page

                RelativeLayout oRoot = new RelativeLayout();

                // Android (full screen)

                if (!App.isIOS())
                {
                    // Android: the page is pinned at the origin and sized to the parent's full
                    // width and height.
                    oRoot.Children.Add(m_oPage,
                                       Constraint.Constant(0),
                                       Constraint.Constant(0),
                                       Constraint.RelativeToParent((RelativeLayout oParent) =>
                                       {
                                           return oParent.Width;
                                       }),
                                       Constraint.RelativeToParent((RelativeLayout oParent) =>
                                       {
                                           return oParent.Height;
                                       }));
                }
                else
                {

                    /////////////////////////////////////////////////////////////
                    // IOS (add a scroll view that scrolls the soft keyboard out of
                    // the way when displayed).

                    m_oSoftKeyboard = new ScrollView();
                    // On iOS the page sits inside a ScrollView with the same full-parent
                    // constraints; OnResize later gives only this ScrollView the left and right
                    // paddings.
                    m_oSoftKeyboard.Content = m_oPage;
                    oRoot.Children.Add(m_oSoftKeyboard,
                                       Constraint.Constant(0),
                                       Constraint.Constant(0),
                                       Constraint.RelativeToParent((RelativeLayout oParent) =>
                                       {
                                           return oParent.Width;
                                       }),
                                       Constraint.RelativeToParent((RelativeLayout oParent) =>
                                       {
                                           return oParent.Height;
                                       }));
                }
                oRoot.BackgroundColor = Color.Black;

                return oRoot;
            }
            catch (Exception e)
            {
                App.e("ImagePage.BuildLayout", e);
            }
            return null;
        }


        /////////////////////////////////////////////////////////////////////////
        // OnResume

        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                // Resizing comes first so the current status padding is applied. On the first
                // resume m_bLoaded is false, so only the padding changes here.
                OnResize();

                // Load the image

                if (!m_bLoaded)
                {
                    // The load task is created and started from the main thread. Its completion
                    // lambda passes the background result straight into OnLoadComplete.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LoadImageAsync oLoadTask = new LoadImageAsync(m_oArgs,
                             (AsyncTask oTask, bool bResult) =>
                             {
                                 OnLoadComplete(bResult);
                             });
                        oLoadTask.Execute();
                    });
                }

                // Resume web image view

                else
                {
                    // After loading, the resume is forwarded to the view together with the
                    // previous page's result.
                    if (m_oWebImageView != null)
                    {
                        m_oWebImageView.OnResume(oPrevPageResult);
                    }
                }
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnResume", e);
            }
        }

        //////////////////////////////////////////////////////////////
        // OnPause

        public override void OnPause()
        {
        }

        //////////////////////////////////////////////////////////////
        // OnDestroy

        public override void OnDestroy()
        {
            try
            {
                // All teardown is delegated to the view, if it was created.
                if (m_oWebImageView != null)
                {
                    m_oWebImageView.OnDestroy();
                }
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnDestroy", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // OnAppearing

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnAppearing", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // OnResize

        protected override void OnResize()
        {
            try
            {
                base.OnResize();

                float fWidth = GetFullWidth();
                float fStatusPadding = GetStatusPadding();
                float fLeftPadding = GetLeftPadding();
                float fRightPadding = GetRightPadding();

                Padding = new Thickness(0, fStatusPadding, 0, 0);

                if (m_oSoftKeyboard != null)
                {
                    m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, 0);
                }

                if (m_bLoaded)
                {
                    // Fixed height taken by the action bar. Example: m_dHeight 800, status padding
                    // 20 and footer padding 34 give the view 800 - 20 - 51 - 34 = 695; full width
                    // 400 with zero side paddings gives 400.
                    int nActionBarHeight = 51;
                    float fFooterPadding = GetFooterPadding();
                    m_oWebImageView.WidthRequest = fWidth - fLeftPadding - fRightPadding;
                    m_oWebImageView.HeightRequest = m_dHeight - fStatusPadding - nActionBarHeight - fFooterPadding;
                    m_oFooter.HeightRequest = fFooterPadding;
                    // ForceLayout makes the stack re-measure with the new size requests before the
                    // view is told about the resize.
                    m_oPage.ForceLayout();

                    // OnPageResize is an optional hook on the view, so it is called only when set.
                    if (m_oWebImageView.OnPageResize != null)
                    {
                        m_oWebImageView.OnPageResize();
                    }
                }
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnResize", e);
            }
        }


        /////////////////////////////////////////////////////////////////////////
        // OnLoadComplete

        protected void OnLoadComplete(bool bResult)
        {
            try
            {
                if (bResult)
                {
                    // Add the image view

                    m_oPage.Children.Add(m_oWebImageView);

                    // Add the footer

                    float fFooterPadding = GetFooterPadding();
                    // Added after the view so it sits at the bottom. Its height is the same footer
                    // padding that OnResize subtracts from the view's height.
                    m_oFooter = new StackLayoutEx()
                    {
                        Padding = new Thickness(0, -1, 0, 0),
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = fFooterPadding,
                        BackgroundColor = Color.FromRgb(0x0a, 0x39, 0x5F),
                    };
                    m_oPage.Children.Add(m_oFooter);

                    // The flag must be set before calling OnResize, because OnResize skips sizing
                    // the view and footer until it is true.
                    m_bLoaded = true;
                    OnResize();
                }
                else
                {
                    App.e("ImagePage.OnLoadComplete", "Failed to load file " + m_oArgs.m_szDataFile);
                    // On failure the page closes itself through OnCloseComplete without asking the
                    // view, then shows a toast with the failure text.
                    OnCloseComplete();

                    Toast.Show(App.r("txt_failed_file_load"));
                }
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnLoadComplete", e);
            }
        }


        /////////////////////////////////////////////////////////////////////////
        // Event: OnCloseButtonClicked

        public void OnCloseButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // The view receives OnCloseComplete as its continuation, so the page is popped
                // only when the view calls it back.
                m_oWebImageView.OnClose(OnCloseComplete);
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnCloseButtonClicked", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // OnToolsButtonClicked

        public void OnToolsButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                m_oWebImageView.OnToolsButton();
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnToolsButtonClicked", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // EnableToolsButton

        public void EnableToolsButton(bool bEnable)
        {
            try
            {
                // Toggled as a pair so the separator follows the Tools button's visibility.
                m_oToolsBtn.IsVisible = bEnable;
                m_oToolsSeperator.IsVisible = bEnable;
            }
            catch (Exception e)
            {
                App.e("ImagePage.EnableToolsButton", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // OnCloseComplete

        public void OnCloseComplete()
        {
            try
            {
                // The result is OK only when m_oArgs.m_bWasSaved is true, otherwise Cancel. The
                // args travel back with it, so the caller also gets the file paths written during
                // loading.
                bool bWasSaved = m_oArgs.m_bWasSaved;
                ImagePageResult oResult = new ImagePageResult(m_oArgs,
                    bWasSaved ? BasePageResult.PageResult.OK : BasePageResult.PageResult.Cancel);
                m_oApp.pop(oResult);
            }
            catch (Exception e)
            {
                App.e("ImagePage.OnCloseComplete", e);
            }
        }
    }

    /////////////////////////////////////////////////////////////////////////////////
    /// 
    /// class LoadImageAsync
    /// 
    /////////////////////////////////////////////////////////////////////////////////

    public class LoadImageAsync : AsyncTask
    {
        /// <summary>
        /// Shown in OnPreExecute and hidden in OnPostExecute, then set to null so the null check
        /// skips a second hide.
        /// </summary>
        protected ProgressDlg m_oProgDlg = null;
        protected ImagePageArgs m_oArgs = null;

        /////////////////////////////////////////////////////////////////////////
        // Constructor

        public LoadImageAsync(ImagePageArgs oArgs, AsyncTask_onComplete fnCallback) : base(fnCallback)
        {
            // The args object is shared with ImagePage, so paths written in RunInBackground are
            // visible to the page when the callback runs.
            m_oArgs = oArgs;
        }

        /////////////////////////////////////////////////////////////////////////
        // On prepare

        protected override void OnPreExecute()
        {
            try
            {
                m_oProgDlg = new ProgressDlg();
                m_oProgDlg.Show("Loading");
            }
            catch (Exception e)
            {
                App.e("LoadImageAsync.OnPreExecute", e);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // Run in Background

        protected override bool RunInBackground()
        {
            try
            {
                // Every path below is a fixed name in the top cache directory, so each load reuses
                // the same file paths.
                AppData oAppData = AppData.get();
                string szCacheDir = oAppData.getTopCacheDir();

                // Prefers the source registered for the record's table ID and falls back to the
                // project source when none is found.
                GeoSource oSource = m_oArgs.m_oProject.getSource(m_oArgs.m_oData.m_szTableID);
                if (oSource == null)
                {
                    oSource = m_oArgs.m_oProject.getProjectSource();
                }

                string szFileID = null;
                string szFileName = null;
                string szMasterFormID = null;
                // A non-negative m_nFileIndex picks an entry from the record's file list. A
                // negative index reads the file ID, name and master form ID from the record's own
                // "File ID", "File" and "MasterFormID" properties.
                if (m_oArgs.m_nFileIndex >= 0)
                {
                    PlaceMarkFile oFile = m_oArgs.m_oData.m_oFileList.get(m_oArgs.m_nFileIndex);
                    szFileID = oFile.m_szFileID;
                    szFileName = oFile.m_szFileName;
                    szMasterFormID = oFile.m_szMasterFormID;
                }
                else
                {
                    szFileID = m_oArgs.m_oData.getProperty("File ID");
                    szFileName = m_oArgs.m_oData.getProperty("File");
                    szMasterFormID = m_oArgs.m_oData.getProperty("MasterFormID");
                }

                // Load form file (.jdf)

                if (m_oArgs.m_bIsForm)
                {
                    // Form branch: the master form page comes from the form data source, while the
                    // filled-in data is read through the record's source.
                    GeoSource oFormSource = m_oArgs.m_oProject.getFormDataSource();

                    m_oArgs.m_szDataFile = Path.Combine(szCacheDir, "viewer.jdf");

                    // First load the master form .html file

                    string szScriptUuid = UidUtils.globalUid();
                    string szHtmlFile = Path.Combine(szCacheDir, "viewer.html");
                    // A fresh UID from UidUtils.globalUid is passed with the master form ID, and
                    // the HTML is written to viewer.html. A null return aborts the load with
                    // false.
                    if (oAppData.ReadMasterFormHtmlFile(oFormSource, szMasterFormID, szScriptUuid, szHtmlFile, false) == null)
                    {
                        return false;
                    }

                    // Then load the data file (.jdf or .pdf)

                    if (!m_oArgs.m_bImageIsNewAlwaysSave)
                    {
                        // The URL is built from the record's own source, which the file is read
                        // through.
                        string szDataUrl = AppDataLogin.GetMapFileUrlFromID(szFileID, oSource.m_szMapID);
                        // A stored .pdf is converted into the .jdf data file by
                        // ReadPdfToJdfFormFile; any other name is downloaded as-is from the URL.
                        // EndsWith is case-sensitive here, so ".PDF" takes the download path, and
                        // a null name throws into the catch, which fails the load.
                        if (szFileName.EndsWith(".pdf"))
                        {
                            if (oAppData.ReadPdfToJdfFormFile(oSource, szMasterFormID, szFileID, m_oArgs.m_szDataFile, false) == null)
                            {
                                return false;
                            }
                        }
                        else if (oAppData.ReadMapFile(oSource, szDataUrl, null, m_oArgs.m_szDataFile, false) == null)
                        {
                            return false;
                        }
                    }
                    // The HTML path is published into the args only after every read in this
                    // branch has succeeded.
                    m_oArgs.m_szHtmlFile = szHtmlFile;
                }

                // Load pdf doc file (.pdf)

                else if (m_oArgs.m_bIsDoc)
                {
                    // First load the HTML file that displays the PDF

                    m_oArgs.m_szHtmlFile = Path.Combine(szCacheDir, "doc.html");

                    // Then load the data file (.pdf)

                    if (!m_oArgs.m_bImageIsNewAlwaysSave)
                    {
                        // Doc branch: doc.html is only named above, not fetched. When
                        // m_bImageIsNewAlwaysSave is set, m_szDataFile is left at whatever value
                        // the args already held.
                        m_oArgs.m_szDataFile = Path.Combine(szCacheDir, "viewer.pdf");
                        string szDocUrl = AppDataLogin.GetMapFileUrlFromID(szFileID, oSource.m_szMapID);
                        if (oAppData.ReadMapFile(oSource, szDocUrl, null, m_oArgs.m_szDataFile, false) == null)
                        {
                            return false;
                        }
                    }
                }

                // Load photo file (.jpeg)

                else
                {
                    // Load the image .jpg file

                    m_oArgs.m_szDataFile = Path.Combine(szCacheDir, "photo.jpg");

                    // Load the HTML file which just displays that image

                    m_oArgs.m_szHtmlFile = Path.Combine(szCacheDir, "photo.html");

                    // Then load the data file (.jpg)

                    if (!m_oArgs.m_bImageIsNewAlwaysSave)
                    {
                        // With m_bImageIsNewAlwaysSave set, nothing is downloaded and the page
                        // receives the photo.jpg and photo.html paths unchanged.
                        string szImageUrl = AppDataLogin.GetMapFileUrlFromID(szFileID, oSource.m_szMapID);
                        if (oAppData.ReadMapFile(oSource, szImageUrl, null, m_oArgs.m_szDataFile, false) == null)
                        {
                            return false;
                        }
                    }
                }
                // Reached only when every read required by the chosen branch returned non-null.
                return true;
            }
            catch (Exception e)
            {
                App.e("LoadImageAsync.doInBackground", e);
            }
            // Any exception ends up here, for example a null source or an out-of-range file entry,
            // and the load counts as failed.
            return false;
        }

        // Event: On Run complete

        protected override void OnPostExecute(bool bResult)
        {
            try
            {
                // The dialog is hidden before the callback runs, so OnLoadComplete starts with no
                // progress dialog open.
                if (m_oProgDlg != null)
                {
                    m_oProgDlg.Hide();
                }
                m_oProgDlg = null;

                if (m_oCallbackFn != null)
                {
                    // The background result is passed on together with this task, and ImagePage's
                    // lambda forwards it to OnLoadComplete.
                    m_oCallbackFn(this, bResult);
                }
            }
            catch (Exception e)
            {
                App.e("LoadImageAsync.OnPostExecute", e);
            }
        }
    }
}
