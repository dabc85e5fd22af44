/*
 * Hosts a WebSearchView under an action bar with Sync, Clear and Close buttons, and carries the
 * search's inputs and outputs in SearchPageArgs. There is no background load: the first OnResume
 * adds the view and footer directly, and later resumes go to the view. Map-it and new-report
 * requests fill the args and swap back to the calling page with this page as ActiveSearch.
 * Deletions only accumulate in the args. Close runs the view's close hook and then pops.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Essentials;
using HtmlAgilityPack;

using PointManVS.model;
using PointManVS.ui;
using PointManVS.json;

namespace PointManVS
{
    /// <summary>
    /// Passed in by the caller and handed back inside SearchPageResult. The mode flags, IDs, JSON
    /// strings and deletion arrays are filled by SearchPage's handlers as the view reports actions.
    /// </summary>
    public class SearchPageArgs
    {
        /// <summary>
        /// The page that map-it and new-report results are swapped back to; OnDestroy clears it.
        /// </summary>
        public BasePage m_oCallingPage;

        public ProjectData m_oProject;
        public PlaceMarkData m_oData;
        /// <summary>
        /// OnSendMapIt and OnNewReportFeature each set this and m_bNewReportFeature to opposite
        /// values, so after either one runs exactly one of them is true.
        /// </summary>
        public bool m_bMapIt;
        public string m_szLayerID;
        public string m_szFID;
        public bool m_bNewReportFeature;
        public string m_szReportJSON;
        public string m_szSearchTermsJSON;
        public string m_szNewRowJSON;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string m_szCallback = "";
        public string m_szQuickSearch;
        /// <summary>
        /// Parallel arrays filled by OnReportFeatureDeleted: the same position in each holds the
        /// layer ID and feature ID of one deletion. Both are null until the first deletion.
        /// </summary>
        public JSONArray m_aDeletedLayerIDs;
        public JSONArray m_aDeletedFeatures;

        public SearchPageArgs()

        {
        }
    }

    /// <summary>
    /// Pairs the args with a page result. ActiveSearch is the search page for swaps and null when
    /// the search closes.
    /// </summary>
    public class SearchPageResult : BasePageResult
    {
        //
        // additional result object 
        //
        public virtual SearchPageArgs Data { get; set; }
        public SearchPage ActiveSearch { get; set; } // the active search page (set when swapping so it can be re-opened)
        public SearchPageResult(SearchPageArgs oData, SearchPage oActiveSearch, PageResult oResult) : base(oResult)
        {
            Data = oData;
            ActiveSearch = oActiveSearch;
        }
    }

    public class SearchPage : BasePage
    {
        protected WebSearchView m_oWebSearchView;

        protected App m_oApp;
        protected SearchPageArgs m_oArgs;
        /// <summary>
        /// False until the first OnResume adds the view and footer; OnResize sizes them only after
        /// that.
        /// </summary>
        protected bool m_bLoaded;

        protected StackLayout m_oPage;
        protected StackLayoutEx m_oFooter;
        /// <summary>
        /// Created only on iOS; its non-null value is what OnResize checks before applying side
        /// paddings.
        /// </summary>
        protected ScrollView m_oSoftKeyboard;

        public SearchPage(App oApp, SearchPageArgs oArgs)
        {
            try
            {
                m_oApp = oApp;
                m_oArgs = oArgs;
                
                // layout content last
                RelativeLayout m_oContainer = BuildLayout();
                // The status-bar padding is set after the layout is built; OnResize recomputes it.
                this.Padding = new Thickness(0, GetStatusPadding(), 0, 0);
                Content = m_oContainer;
            }
            catch (Exception oException)
            {
                App.e("SearchPage.SearchPage", oException);
            }
        }

        public RelativeLayout BuildLayout()
        {
            try
            {
                //
                // ContentView (let other pages add forms)
                //
                m_oWebSearchView = new WebSearchView()
                {
                    Args = m_oArgs,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Project = m_oArgs.m_oProject,
                    PreserveState = true,
                    OnSendMapIt = OnSendMapIt,
                    OnNewReportFeature = OnNewReportFeature,
                    OnReportFeatureDeleted = OnReportFeatureDeleted

                };

                //
                // ActionBar (Top Menu)
                //

                ButtonEx oSyncBtn = new ButtonEx() { Text = App.r("menu_sync") };
                // The Sync and Clear handlers call the view's OnSync and OnClear hooks and do
                // nothing when a hook isn't set.
                oSyncBtn.Clicked += OnSyncButtonClicked;

                ButtonEx oClearBtn = new ButtonEx() { Text = App.r("menu_clear") };
                oClearBtn.Clicked += OnClearButtonClicked;

                ButtonEx oCloseBtn = new ButtonEx() { Text = App.r("menu_close") };
                oCloseBtn.Clicked += OnCloseButtonClicked;

                ButtonEx oIconBtn = new ButtonEx() { ImageRC = "ic_search_yellow.png", ImagePressedRC = "ic_search_yellow.png" };
                // Action bar contents: the search icon, the title, then the Sync, Clear and Close
                // buttons in that order.
                StackLayoutEx oActionBar = BuildActionBar(oIconBtn, App.r("menu_search"), null, oSyncBtn, oClearBtn, oCloseBtn);

                //
                //  create entire layout
                //
                m_oPage = new StackLayout()
                {
                    BackgroundColor = Color.FromRgb(86, 86, 86),
                    Spacing = 1,
                    Children = { oActionBar }
                };

                RelativeLayout oReturn = new RelativeLayout();
                if (!(App.isIOS()))
                {
                    // Android: the page fills the parent directly. On iOS it is wrapped in a
                    // ScrollView with the same constraints.
                    oReturn.Children.Add(
                        m_oPage,
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((oParent) =>
                        {
                            return oParent.Width;
                        }),
                        Constraint.RelativeToParent((oParent) =>
                        {
                            return oParent.Height;
                        }));
                }
                else
                {
                    m_oSoftKeyboard = new ScrollView();
                    m_oSoftKeyboard.Content = m_oPage;
                    oReturn.Children.Add(
                        m_oSoftKeyboard,
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((oParent) =>
                        {
                            return oParent.Width;
                        }),
                        Constraint.RelativeToParent((oParent) =>
                        {
                            return oParent.Height;
                        }));
                }
                oReturn.BackgroundColor = Color.Black;

                return oReturn;

            }
            catch (Exception oException)
            {
                App.e("SearchPage.BuildLayout", oException);
            }
            return null;
        }

        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                //
                // add the child forms on the first resume
                //
                if (m_bLoaded == false)
                {
                    // The first resume attaches the view synchronously. OnLoadComplete does not
                    // resize, so the sizes are applied by a later OnResize call such as the one in
                    // OnPause.
                    OnLoadComplete(true);
                }
                else if (m_oWebSearchView != null)
                {
                    // Later resumes hand the previous page's result to the view.
                    m_oWebSearchView.OnResume(oPrevPageResult);
                }
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnResume", oException);
            }
            return;
        }

        public override void OnPause()
        {
            try
            {
                // This page recalculates its layout on pause, not on resume.
                OnResize();
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnPause", oException);
            }
            return;
        }

        public override void OnDestroy()
        {
            try
            {
                // The calling-page reference is cleared inside the args before the args are
                // dropped, so a result still holding the same args no longer points at that page.
                if(m_oArgs != null)
                {
                    m_oArgs.m_oCallingPage = null;
                    m_oArgs = null;
                }

                //
                // remove and cleanup page resources.  
                //
                if (m_oWebSearchView != null)
                {
                    m_oWebSearchView.OnDestroy();
                }
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnDestroy", oException);
            }
        }

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnAppearing", oException);
            }
            return;
        }

        protected override void OnResize()
        {
            try
            {
                base.OnResize();

                float fWidth = GetFullWidth();
                float fStatus = GetStatusPadding();
                float fLeft = GetLeftPadding();
                float fRight = GetRightPadding();

                // set padding
                this.Padding = new Thickness(0, fStatus, 0, 0);

                // ios only
                if (m_oSoftKeyboard != null)
                {
                    m_oSoftKeyboard.Padding = new Thickness(fLeft, 0, fRight, 0);
                }
                if (m_bLoaded)
                {
                    // other layout changes
                    int iTitleHeight = 51;
                    float fFooterPadding = GetFooterPadding();

                    // landscape and portrait
                    m_oWebSearchView.WidthRequest = fWidth - fLeft - fRight;
                    // Example: m_dHeight 700, status 24, title 51 and footer 0 give the view 700 -
                    // 24 - 51 - 0 = 625.
                    m_oWebSearchView.HeightRequest = m_dHeight - fStatus - iTitleHeight - fFooterPadding;

                    // landscape and portrait
                    m_oFooter.HeightRequest = fFooterPadding;

                    // Forces the stack to re-measure with the new size requests.
                    m_oPage.ForceLayout();
                }

            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnResize", oException);
            }
            return;
        }

        protected void OnLoadComplete(bool bResult)
        {
            try
            {
                if (bResult == true)
                {
                    // The view goes below the action bar, and the footer below the view.
                    m_oPage.Children.Add(m_oWebSearchView);

                    //
                    // footer
                    //
                    float fFooterPadding = GetFooterPadding();

                    // Its height is the same footer padding that OnResize subtracts from the
                    // view's height.
                    m_oFooter = new StackLayoutEx()
                    {
                        Padding = new Thickness(0, -1, 0, 0),
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = fFooterPadding,
                        BackgroundColor = Color.FromRgb(10, 57, 95),
                    };
                    m_oPage.Children.Add(m_oFooter);

                    
                    // Set last, so OnResize starts sizing the view and footer only after both
                    // exist.
                    m_bLoaded = true;
                }
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnLoadComplete", oException);
            }
            return;
        }

        public void OnSendMapIt(string szLayerID, string szFID)
        {
            try
            {
                // based on mode
                m_oArgs.m_bMapIt = true;
                // The layer and feature IDs the caller should map are stored in the shared args
                // before the result is built.
                m_oArgs.m_szFID = szFID;
                m_oArgs.m_szLayerID = szLayerID;
                // Cleared so that map-it is the only mode flag set.
                m_oArgs.m_bNewReportFeature = false;

                // The result is delivered to m_oArgs.m_oCallingPage through m_oApp.swap, with this
                // page as ActiveSearch. The caller reads the IDs from the same args object.
                SearchPageResult oResult = new SearchPageResult(m_oArgs, this, BasePageResult.PageResult.OK);
                m_oApp.swap(oResult, m_oArgs.m_oCallingPage);
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnSendMapIt", oException);
            }
            return;
        }

        public void OnNewReportFeature(string szReportJSON // reports can be new
                                        ,String szSearchTermsJSON // report new / maps to existing
                                        )
        {
            try
            {
                // based on mode
                m_oArgs.m_bMapIt = false;
                m_oArgs.m_bNewReportFeature = true;
                m_oArgs.m_szReportJSON = szReportJSON;
                m_oArgs.m_szSearchTermsJSON = szSearchTermsJSON;
                // Any earlier new-row JSON is cleared so it isn't paired with this report.
                m_oArgs.m_szNewRowJSON = null;

                SearchPageResult oResult = new SearchPageResult(m_oArgs, this, BasePageResult.PageResult.OK);
                m_oApp.swap(oResult, m_oArgs.m_oCallingPage);
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnNewReportFeature", oException);
            }
            return;
        }

        public void OnReportFeatureDeleted(string szLayerID, string szFID)
        {
            try
            {
                // Both arrays are created lazily on the first deletion.
                if (m_oArgs.m_aDeletedFeatures == null)
                {
                    m_oArgs.m_aDeletedFeatures = new JSONArray();
                }
                if (m_oArgs.m_aDeletedLayerIDs == null)
                {
                    m_oArgs.m_aDeletedLayerIDs = new JSONArray();
                }

                // Both arrays are appended in the same call so their positions stay aligned.
                // Deleting the same feature twice appends it twice.
                m_oArgs.m_aDeletedLayerIDs.Put(szLayerID);
                m_oArgs.m_aDeletedFeatures.Put(szFID);
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnReportFeatureDeleted", oException);
            }
            return;
        }

        public void OnSyncButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // Null-conditional calls make this a no-op when the view or its hook is missing.
                m_oWebSearchView?.OnSync?.Invoke();
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnSyncButtonClicked", oException);
            }
            return;
        }

        public void OnClearButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                m_oWebSearchView?.OnClear?.Invoke();
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnClearButtonClicked", oException);
            }
            return;
        }


        public void OnCloseButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // The view receives OnCloseComplete as its continuation. If the view or its
                // OnClose hook is missing, nothing runs and the page stays open.
                m_oWebSearchView?.OnClose?.Invoke(OnCloseComplete);
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnCloseButtonClicked", oException);
            }
            return;
        }

        public void OnCloseComplete()
        {
            try
            {
                // Closing reports OK with the accumulated args, including any deletions, and no
                // active search.
                SearchPageResult oResult = new SearchPageResult(m_oArgs, null, BasePageResult.PageResult.OK);
                m_oApp.pop(oResult, null, null, false, false);
            }
            catch (Exception oException)
            {
                App.e("SearchPage.OnCloseComplete", oException);
            }
            return;
        }

    }
}
