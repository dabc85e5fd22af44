using System;
using Xamarin.Forms;
using PointManVS.db;
using PointManVS.model;
using PointManVS.ui;

namespace PointManVS
{
    /// <summary>
    /// Project list page, opened after login when no project is current and from the map menu.
    /// The web view lists, creates, edits and deletes projects; choosing one makes it the current
    /// project, opens its map and shows it on a new MapPage in place of this page and of any
    /// MapPage below it.
    /// </summary>
    public class ProjectPage : BasePage
    {
        protected WebProjectsView m_oWebProjectsView;

        protected App m_oApp;
        protected StackLayout m_oPage;
        protected StackLayoutEx m_oFooter;
        /// <summary>
        /// This is set only on iOS; elsewhere it stays null, which OnResize takes to mean no side
        /// padding.
        /// </summary>
        protected ScrollView m_oSoftKeyboard;

        //-------------------------------------------------------------------
        public ProjectPage(App oApp) : base()
        {
            try
            {
                m_oApp = oApp;

                var oRelativeLayout = BuildLayout();
                // The padding is set here as well as in OnResize, so the page is clear of the
                // status bar before its first resize.
                Padding = new Thickness(0, GetStatusPadding(), 0, 0);
                Content = oRelativeLayout;
            }
            catch (Exception e)
            {
                App.e("ProjectPage.ProjectPage", e);
            }
        }

        //-------------------------------------------------------------------
        public RelativeLayout BuildLayout()
        {
            try
            {
                m_oWebProjectsView = new WebProjectsView()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    PreserveState = true
                };
                m_oWebProjectsView.OnSelectedProject = OnSelectedProject;

                ButtonEx oCloseButton = new ButtonEx() { Text = App.r("menu_close") };
                oCloseButton.Clicked += OnCloseButtonClicked;

                ButtonEx oProjectButton = new ButtonEx()
                {
                    ImageRC = "ic_open_project.png",
                    ImagePressedRC = "ic_open_project.png"
                };

                StackLayoutEx oActionBar = BuildActionBar(oProjectButton, App.r("menu_open_project"), null, new ButtonEx[] { oCloseButton });

                m_oPage = new StackLayout()
                {
                    BackgroundColor = Color.FromRgb(10, 57, 95),
                    Spacing = 1
                };
                m_oPage.Children.Add(oActionBar);
                m_oPage.Children.Add(m_oWebProjectsView);

                // This is only the starting footer height; OnResize sets it again from
                // GetFooterPadding.
                float fFooterPadding = GetFooterPadding();
                m_oFooter = new StackLayoutEx()
                {
                    Padding = new Thickness(0, -1, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = fFooterPadding,
                    BackgroundColor = Color.FromRgb(10, 57, 95),
                };
                m_oPage.Children.Add(m_oFooter);

                RelativeLayout oLayout = new RelativeLayout();
                // Elsewhere the page fills the layout directly and m_oSoftKeyboard stays null.
                if (!App.isIOS())
                {
                    oLayout.Children.Add(m_oPage,
                        Constraint.Constant(0), Constraint.Constant(0),
                        Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
                        Constraint.RelativeToParent((oParent) => { return oParent.Height; })
                        );
                }
                else
                {
                    //-- iOS toolbar hack for keyboard show/slide up display
                    m_oSoftKeyboard = new ScrollView();
                    m_oSoftKeyboard.Content = m_oPage;

                    oLayout.Children.Add(m_oSoftKeyboard,
                        Constraint.Constant(0), Constraint.Constant(0),
                        Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
                        Constraint.RelativeToParent((oParent) => { return oParent.Height; })
                        );
                }
                oLayout.BackgroundColor = Color.Black;

                return oLayout;
            }
            catch (Exception e)
            {
                App.e("ProjectPage.BuildLayout", e);
            }
            // After a failure this returns null, and the constructor then assigns null to Content.
            return null;
        }

        //-------------------------------------------------------------------
        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                // Every resume recomputes the sizes, so the page fits the current screen even if
                // the screen changed while this page was hidden.
                OnResize();
            }
            catch (Exception e)
            {
                App.e("ProjectPage.OnResume", e);
            }
        }

        //-------------------------------------------------------------------
        public override void OnDestroy()
        {
            try
            {
                m_oWebProjectsView?.OnDestroy();
            }
            catch (Exception e)
            {
                App.e("ProjectPage.OnDestroy", e);
            }
        }

        //-------------------------------------------------------------------
        protected override void OnResize()
        {
            try
            {
                base.OnResize();

                float fFullWidth = GetFullWidth();
                float fPadding = GetStatusPadding();
                float fLeftPadding = GetLeftPadding();
                float fRightPadding = GetRightPadding();
                Padding = new Thickness(0, fPadding, 0, 0);

                if (m_oSoftKeyboard != null)
                {
                    m_oSoftKeyboard.Padding = new Thickness(fLeftPadding, 0, fRightPadding, 0);
                }

                // 51 is the action bar height this layout assumes; SearchPage uses the same value.
                int nAppBarHeight = 51;
                float fFooterPadding = GetFooterPadding();

                // The web view takes the height left after the status padding, the action bar
                // and the footer.
                m_oWebProjectsView.WidthRequest = fFullWidth - fLeftPadding - fRightPadding;
                // For example, with m_dHeight 800, status padding 20 and footer padding 34, the
                // view asks for 800 - 20 - 51 - 34 = 695.
                m_oWebProjectsView.HeightRequest = m_dHeight - fPadding - nAppBarHeight - fFooterPadding;
                m_oFooter.HeightRequest = fFooterPadding;

                // This applies the new size requests to the stack right away.
                m_oPage.ForceLayout();
            }
            catch (Exception e)
            {
                App.e("ProjectPage.OnResize", e);
            }
        }

        //-------------------------------------------------------------------
        public void OnCloseButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // Closing passes no result and no new page, and the saved current project is not
                // touched.
                m_oApp.pop(null, null, null, false, false);
            }
            catch (Exception e)
            {
                App.e("ProjectPage.OnCloseButtonClicked", e);
            }
        }

        //-------------------------------------------------------------------
        /// <summary>
        /// Does for the chosen project what LoginPage.onFinishLogin does for the saved one: when
        /// offline, a map not stored offline is marked soft-offline before it is opened. The new
        /// MapPage replaces this page and any MapPage already in the stack.
        /// </summary>
        public void OnSelectedProject(ProjectData oProject)
        {
            try
            {
                AppData oAppData = AppData.get();
                // The choice is saved before the map is opened, so it stays saved even if opening
                // the map throws.
                oAppData.getProjectReader().saveCurrentProject(oProject.m_szID);

                if (oAppData.isOffline() && !oAppData.isMapOffline(oProject.m_szID))
                {
                    oAppData.setMapSoftOfflineToLogin(oProject.m_szID);
                }

                // Logs the chosen project's name through App.e, the same call the catch blocks use
                // for exceptions.
                App.e("ProjectPage.OnSelectedProject", "Open Project: " + oProject.m_szName);

                // The map is opened before the MapPage is created; if this throws, no page change
                // happens.
                oAppData.OpenMap(oProject.m_szID);
                m_oApp.pop(null, null, new MapPage(m_oApp, oProject), true, false);
            }
            catch (Exception e)
            {
                App.e("ProjectPage.OnSelectedProject", e);
            }
        }
    }
}
