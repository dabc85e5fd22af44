/*
 * Provides a shared page base and a map-capture page built on it. BasePage records page size and
 * orientation and slides each page's content in when it appears, using a timer whose ticks are
 * posted to the main thread. It also builds the action bar and toolbar strips that pages put at
 * their edges. BurnMapPage receives a BurnMapPageArgs and shows a map web view between an action
 * bar and an overlaid Cancel/Capture toolbar. On capture or cancel it writes m_bWasSaved back into
 * that same args object and hands a BurnMapPageResult to m_oApp.pop. The web view is attached only
 * on the first OnResume, and grid maps capture themselves after a delay without any user input.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using PointManVS.ui;


namespace PointManVS
{
    //************************************
    // Page orientation
    //************************************
    public class BasePage : ContentPage
    {
        /// <summary>
        /// Direction of the entry slide. When true, the content starts one slide width to the right
        /// and moves left to 0. When false, it starts to the left and moves right to 0.
        /// </summary>
        public bool m_bPush = true;

        //****************************
        // Page Size
        //****************************
        public double m_dWidth = 0;
        /// <summary>
        /// Last seen page size, set by OnAppearing and OnSizeAllocated. OnSizeAllocated compares
        /// new sizes against this pair, so OnResize runs only when the size actually changes.
        /// </summary>
        public double m_dHeight = 0;
        /// <summary>
        /// Portrait only when height is greater than width, so a square page counts as Landscape.
        /// </summary>
        public PageOrientation Orientation;

        //****************************
        // Colors
        //****************************
        public static Color ColorPage = Color.FromRgb(204, 204, 204);
        /// <summary>
        /// Static palette shared by every page; changing one of these values affects every page
        /// that reads it.
        /// </summary>
        public static Color ColorActionBarDiv = Color.FromRgb(10, 57, 95);
        public static Color ColorHeader1 = Color.FromRgb(84, 84, 84);
        public static Color ColorHeader2 = Color.FromRgb(114, 114, 114);
        public static Color ColorHeader3 = Color.FromRgb(170, 170, 170);
        public static Color ColorHeader1Btn = Color.FromRgb(203, 203, 203);
        public static Color ColorHeader3Btn = Color.FromRgb(242, 242, 242);
        public static Color ColorSelect = Color.FromRgb(254, 187, 117);
        
        //****************************
        // Page animation
        //****************************
        public int m_nSkipAnnimation = 0;
        /// <summary>
        /// m_dAnnX is the current horizontal offset of the content and m_dAnnStep is the distance
        /// moved on each timer tick; OnAppearing sets both. m_nSkipAnnimation above counts how many
        /// upcoming appearances should skip the slide.
        /// </summary>
        protected double m_dAnnX = 0;
        protected double m_dAnnStep = 0;
        /// <summary>
        /// Non-null only while a slide is running. Animate and OnPause dispose it and reset it to
        /// null, and Animate treats null as "stop".
        /// </summary>
        protected Timer m_oAnnTimer = null;

        //****************************
        // Constructors
        //****************************
        public BasePage()
        {
            //
            // https://stackoverflow.com/questions/25663428/clear-all-xamarin-forms-background-colors
            //
            this.BackgroundColor = Color.Transparent;
        }

        //****************************
        // OnResume
        //****************************
        public virtual void OnResume(BasePageResult oPrevPageResult = null)
        {
        }

        //****************************
        // OnPause
        //****************************
        public virtual void OnPause()
        {
            // If the page pauses mid-slide, the timer is disposed and the content is snapped back
            // to offset 0, so the page is not left partly off screen.
            try
            {
                if (m_oAnnTimer != null)
                {
                    m_oAnnTimer.Dispose();
                    m_oAnnTimer = null;
                    this.Content.TranslationX = 0;
                }
            }
            catch (Exception oException)
            {
                App.e("BasePage.OnPause", oException);
            }
        }

        //****************************
        // OnDestroy
        //****************************
        public virtual void OnDestroy()
        {
        }

        //****************************
        // OnBackPressed
        //****************************
        public virtual bool OnBackPressed()
        {
            // The base page returns false for every back press; pages override this to give their
            // own answer.
            return false;
        }

        //****************************
        // OnAppearing
        //****************************
        protected override void OnAppearing()
        {
            // Size and orientation are stored first. The slide is then started unless the app runs
            // on UWP or a skip count is pending.
            try
            {
                //****************************
                // Set size
                //****************************
                m_dWidth = this.Width;
                m_dHeight = this.Height;
                Orientation = ((m_dHeight > m_dWidth) ? PageOrientation.Portrait : PageOrientation.Landscape);

                //****************************
                // Start animation
                //****************************
                if ((App.isUWP() == false) && (m_nSkipAnnimation == 0))
                {
                    App.e("BasePage.OnAppearing", "run annimation: " + ((this != null) ? this.GetType() : null));

                    // The slide distance is the page width, but never less than 300. For example,
                    // a page 250 wide still starts 300 off screen.
                    double dWidth = ((this.Width < 300) ? 300 : this.Width);
                    // A positive offset places the content to the right of the screen for a push;
                    // a negative offset places it to the left otherwise.
                    this.Content.TranslationX = (m_bPush ? dWidth : -dWidth);
                    this.Content.TranslationY = 0;

                    // OnDrawTransition is raised once the content has been moved off screen,
                    // before the first tick. OnEndTransition is raised later, in Animate, when the
                    // slide lands.
                    App.OnDrawTransition?.Invoke();

                    m_dAnnX = this.Content.TranslationX;
                    // Each 16 ms tick moves the content by width*16/250, so the slide takes about
                    // 250 ms at any width. At width 400 the step is 25.6; 400/25.6 = 15.6, so the
                    // 16th tick overshoots and is clamped to 0.
                    m_dAnnStep = dWidth * (16.0f / 250.0f);
                    // System.Threading.Timer first fires after 16 ms and then every 16 ms on a
                    // thread-pool thread. Because Content is a UI element, each tick is posted to
                    // the main thread rather than run in the callback.
                    m_oAnnTimer = new Timer((object oState) =>
                    {
                        //****************************
                        // Have to call it from the 
                        // main thread!
                        //****************************
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Animate();
                        });
                    }, this, 16, 16);
                }
                // Each appearance while the counter is positive skips the slide and uses up one
                // count. For example, a value of 2 skips the next two appearances and the third
                // one animates.
                if (m_nSkipAnnimation > 0)
                {
                    m_nSkipAnnimation--;
                }
            }
            catch (Exception oException)
            {
                App.e("BasePage.OnAppearing", oException);
            }
        }
        public void Animate()
        {
            try
            {
                // Ticks already queued on the main thread can still arrive after OnPause or the
                // final tick has disposed the timer, so a null timer means do nothing.
                if (m_oAnnTimer == null)
                {
                    return;
                }
                if (m_bPush)
                {
                    // A push moves left toward 0 and is clamped so it never ends up at a negative
                    // offset.
                    m_dAnnX -= m_dAnnStep;
                    if (m_dAnnX < 0) { m_dAnnX = 0; }
                }
                else
                {
                    // A pop starts from a negative offset, moves right, and is clamped at 0.
                    m_dAnnX += m_dAnnStep;
                    if (m_dAnnX > 0) { m_dAnnX = 0; }
                }

                this.Content.TranslationX = m_dAnnX;
                // Exact equality works here because both branches clamp to exactly 0.
                if (m_dAnnX == 0)
                {
                    // On the last tick the timer is dropped, so any ticks still queued return
                    // early, and then listeners are told the transition ended.
                    m_oAnnTimer.Dispose();
                    m_oAnnTimer = null;

                    App.OnEndTransition?.Invoke();
                }
            }
            catch (Exception oException)
            {
                App.e("BasePage.Animate", oException);
            }
        }

        //****************************
        // OnResize
        //****************************
        protected virtual void OnResize()
        {
            try
            {
                // The base version only reports the stored size; subclasses override it to re-lay
                // out and call this first.
                App.e("BasePage.OnResize", "resize: " + m_dWidth + ", " + m_dHeight);
            }
            catch (Exception oException)
            {
                App.e("BasePage.OnResize", oException);
            }
        }
        protected override void OnSizeAllocated(double dWidth, double dHeight)
        {
            try
            {
                //****************************
                // base
                //****************************
                base.OnSizeAllocated(dWidth, dHeight);

                //****************************
                // Size?
                //****************************
                if ((m_dWidth == dWidth) && (m_dHeight == dHeight))
                {
                    // Layout passes often repeat the same size, and returning here keeps OnResize
                    // from running for them. Because OnAppearing also stores the size, an
                    // allocation equal to what OnAppearing saw does not trigger OnResize.
                    return;
                }
                m_dWidth = dWidth;
                m_dHeight = dHeight;
                Orientation = ((m_dHeight > m_dWidth) ? PageOrientation.Portrait : PageOrientation.Landscape);

                //****************************
                // OnResize
                //****************************
                OnResize();
            }
            catch (Exception oException)
            {
                App.e("BasePage.OnSizeAllocated", oException);
            }
        }

        //****************************
        // BuildActionBar
        //****************************
        public StackLayoutEx BuildActionBar(PointManVS.ui.ButtonEx oIcon, String szTitle, Image[] aStatusIcons, params PointManVS.ui.ButtonEx[] aCommands)
        {
            // Builds a 50-high vertical strip: a 1-high pinstripe image on top, then a horizontal
            // row holding an optional icon, title, status images, and a divider image plus button
            // for each command. A null argument omits its part, and any exception makes the method
            // return null.
            try
            {
                //****************************
                // Header
                //****************************
                StackLayoutEx oHeader = new StackLayoutEx();
                oHeader.BackgroundImageRC = "action_bar.png";
                oHeader.Orientation = StackOrientation.Vertical;
                oHeader.HeightRequest = 50;
                oHeader.Spacing = 0;

                //****************************
                // Header Separator
                //****************************
                Image oHeaderSep = new Image
                {
                    Source = ImageSource.FromStream(() => { return App.getAssetStream("login_bg_pinstripe.png"); }),
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 320,
                    HeightRequest = 1
                };
                oHeader.Children.Add(oHeaderSep);

                //****************************
                // Main layout
                //****************************
                StackLayoutEx oMainLayout = new StackLayoutEx();
                oMainLayout.Orientation = StackOrientation.Horizontal;
                oMainLayout.Padding = new Thickness(10, 0, 10, 0);
                oHeader.Children.Add(oMainLayout);

                //****************************
                // Icon
                //****************************
                if (oIcon != null)
                {
                    // The icon button is forced to 40x40 and centred vertically, overwriting
                    // whatever size the caller gave it.
                    oIcon.WidthRequest = 40;
                    oIcon.HeightRequest = 40;
                    oIcon.VerticalOptions = LayoutOptions.Center;
                    oMainLayout.Children.Add(oIcon);
                }

                //****************************
                // Title
                //****************************
                if (szTitle != null)
                {
                    // StartAndExpand lets the title take all the free width, which pushes the
                    // status images and commands to the right end. Long titles are truncated at
                    // the end rather than wrapped.
                    Label oTitle = new Label
                    {
                        Text = szTitle,
                        TextColor = Color.FromRgb(255, 255, 255),
                        FontSize = 18,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        HeightRequest = 50,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    oMainLayout.Children.Add(oTitle);
                }

                //****************************
                // Icons
                //****************************
                if (aStatusIcons != null)
                {
                    // Status images keep the order given and follow the title; their layout
                    // options are overwritten.
                    foreach (Image oImageButton in aStatusIcons)
                    {
                        oImageButton.HorizontalOptions = LayoutOptions.End;
                        oImageButton.VerticalOptions = LayoutOptions.Center;
                        oMainLayout.Children.Add(oImageButton);
                    }
                }

                //****************************
                // Commands
                //****************************
                if (aCommands != null)
                {
                    //****************************
                    // Width for commands on the
                    // right side
                    //****************************
                    int nWidth = 70;
                    // Each command is 70 wide, or 60 when there are more than two. For example,
                    // three commands take 3*60 plus three dividers 3 wide each, 189 in all.
                    if (aCommands.Length > 2) { nWidth = 60; }
                    foreach (PointManVS.ui.ButtonEx oCommand in aCommands)
                    {
                        //****************************
                        // Line
                        //****************************
                        Image oImage2 = new Image
                        {
                            Source = ImageSource.FromStream(() => { return App.getAssetStream("btn_div.png"); }),
                            WidthRequest = 3,
                            HeightRequest = 32,
                            Aspect = Aspect.AspectFit,
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                            Opacity = 0.5
                        };

                        //****************************
                        // Button
                        //****************************
                        oCommand.TextColor = Color.White;
                        oCommand.FontSize = 15;
                        oCommand.WidthRequest = nWidth;
                        oCommand.HorizontalOptions = LayoutOptions.End;
                        oCommand.VerticalOptions = LayoutOptions.Center;
                        oCommand.FontAttributes = FontAttributes.Bold;
                        oCommand.ImagePressedRC = "btn_pressed_solid.png";

                        //****************************
                        // Add commands
                        //****************************
                        oMainLayout.Children.Add(oImage2);
                        oMainLayout.Children.Add(oCommand);
                    }
                }

                return oHeader;
            }
            catch (System.Exception oException)
            {
                App.e("BasePage.BuildActionBar", oException);
            }
            return null;
        }

        //****************************
        // GetSeperator
        //****************************
        public Image GetSeperator(StackLayoutEx oActionBar, PointManVS.ui.ButtonEx oButton)
        {
            // Finds the divider image that BuildActionBar placed in front of oButton. It takes the
            // bar's last child as the row, walks that row while remembering the previous view, and
            // returns that view when oButton is reached.
            try
            {
                View oLastView = null;
                Image oValue = null;
                int nCount = oActionBar.Children.Count;
                if (nCount > 0)
                {
                    // This assumes the bar came from BuildActionBar, where the last child is the
                    // horizontal row. Any other layout type in that position makes the cast throw,
                    // and the catch then returns null.
                    StackLayoutEx oChild = (StackLayoutEx)oActionBar.Children[nCount - 1];
                    if (oChild != null)
                    {
                        int nMainCount = oChild.Children.Count;
                        for (int i = 0; i < nMainCount; i++)
                        {
                            View oView = (View)oChild.Children[i];
                            if (oView == oButton)
                            {
                                // The result is null when oButton is the first child of the row or
                                // is not in the row at all. A predecessor that is not an Image
                                // makes the cast throw, which also ends in null.
                                oValue = (Image)oLastView;
                                break;
                            }
                            oLastView = oView;
                        }
                    }
                }
                return oValue;
            }
            catch (System.Exception oException)
            {
                App.e("BasePage.GetSeperator", oException);
            }
            return null;
        }

        //****************************
        // BuildToolBar
        //****************************
        public StackLayoutEx BuildToolBar(PointManVS.ui.ButtonEx[] aCommands)
        {
            // Builds a 48-high black strip with the same divider-plus-button pattern as the action
            // bar. An empty label that expands from the start takes the free space, so the
            // commands line up at the right end.
            try
            {
                //****************************
                // Main layout
                //****************************
                StackLayoutEx oHeader = new StackLayoutEx();
                oHeader.Padding = new Thickness(10, 0, 10, 0);
                oHeader.Orientation = StackOrientation.Horizontal;
                oHeader.HeightRequest = 48;
                oHeader.BackgroundColor = Color.Black;
                // Opacity 0.8 applies to the whole strip, including the buttons inside it.
                oHeader.Opacity = 0.8;

                //****************************
                // Title
                //****************************
                Label oTitle = new Label
                {
                    Text = "",
                    TextColor = Color.FromRgb(255, 255, 255),
                    FontSize = 18,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 50
                };
                oHeader.Children.Add(oTitle);

                //****************************
                // Commands
                //****************************
                if (aCommands != null)
                {
                    //****************************
                    // Width for commands on the
                    // right side
                    //****************************
                    foreach (PointManVS.ui.ButtonEx oCommand in aCommands)
                    {
                        //****************************
                        // Line
                        //****************************
                        Image oImage2 = new Image
                        {
                            Source = ImageSource.FromStream(() => { return App.getAssetStream("btn_div.png"); }),
                            WidthRequest = 3,
                            HeightRequest = 32,
                            Aspect = Aspect.AspectFit,
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                            Opacity = 0.5
                        };

                        //****************************
                        // Button
                        //****************************
                        oCommand.TextColor = Color.White;
                        oCommand.FontSize = 14;
                        // Toolbar commands are always 70 wide with font size 14, unlike the action
                        // bar, which narrows commands to 60 when there are more than two.
                        oCommand.WidthRequest = 70;
                        oCommand.HorizontalOptions = LayoutOptions.End;
                        oCommand.VerticalOptions = LayoutOptions.Center;
                        oCommand.FontAttributes = FontAttributes.Bold;
                        oCommand.ImagePressedRC = "btn_pressed_solid.png";

                        //****************************
                        // Add commands
                        //****************************
                        oHeader.Children.Add(oImage2);
                        oHeader.Children.Add(oCommand);
                    }
                }

                return oHeader;
            }
            catch (System.Exception oException)
            {
                App.e("BasePage.BuildActionBar", oException);
            }
            return null;
        }

        //****************************
        // GetStatusPadding
        //****************************
        public float GetStatusPadding()
        {
            // Returns 0, so every top inset and height calculation that reads it adds or subtracts
            // nothing.
            return 0;
        }

        //****************************
        // GetFooterPadding
        //****************************
        public float GetFooterPadding()
        {
            // Returns 0, so BurnMapPage's footer strip has no height and the toolbar sits flush
            // with the bottom.
            return 0;
        }

        //****************************
        // GetLeftPadding
        //****************************
        public float GetLeftPadding()
        {
            // Returns 0; OnResize subtracts this and GetRightPadding from the web view width.
            return 0;
        }

        //****************************
        // GetRightPadding
        //****************************
        public float GetRightPadding()
        {
            return 0;
        }

        //****************************
        // GetFullWidth
        //****************************
        public float GetFullWidth()
        {
            try
            {
                // The current page width as a float; BurnMapPage.OnResize uses it to size the web
                // view.
                return (float)this.Width;
            }
            catch (Exception oException)
            {
                App.e("BasePage.GetFullWidth", oException);
            }
            return 0;
        }
    }

    //************************************
    // Page result states
    //************************************
    public class BasePageResult
    {
        /// <summary>
        /// The outcome handed back when a page closes; OnResume accepts one as an optional
        /// argument.
        /// </summary>
        public enum PageResult
        {
            OK,
            Cancel
        }
        public PageResult Result { get; set; }
        public BasePageResult(PageResult oResult)
        {
            Result = oResult;
        }
    }


    //************************************
    // Arguments passed to the Map Page.
    //************************************
    public class BurnMapPageArgs
    {
        //****************************
        // Burn map arguments
        //****************************
        public PointManVS.model.ProjectData m_oProject;
        /// <summary>
        /// A map type of "grid" turns on grid burn in the web view and makes the page capture and
        /// close by itself. m_szDataFile and m_szMapType are both passed to OnCaptureScreen.
        /// </summary>
        public String m_szMapType = "map";
        public String m_szDataFile = "";
        public String m_szCallback = "";
        public String m_szFieldID = "";
        public String m_szAnnID = "";
        public int m_nFileIndex = -1;

        //****************************
        // Custom Form
        //****************************
        public PointManVS.model.PlaceMarkData m_oData;

        //****************************
        // Return result
        //****************************
        public bool m_bWasSaved = false;

        //****************************
        // FormBuilder setup
        //****************************
        public bool m_bIsForm = false;
        /// <summary>
        /// When m_bIsForm is true, the web view is letterboxed by OnWebLayout to the ratio
        /// m_dWidth/m_dHeight, so m_dHeight has to be non-zero in that mode. m_bWasSaved above is
        /// written by the page before it pops.
        /// </summary>
        public double m_dWidth = 0;
        public double m_dHeight = 0;
    }

    //************************************
    // Page result states
    //************************************
    public class BurnMapPageResult : BasePageResult
    {
        /// <summary>
        /// Holds the same args object the page was opened with, so the caller reads m_bWasSaved and
        /// the file fields through Data.
        /// </summary>
        public BurnMapPageArgs Data { get; set; }
        public BurnMapPageResult(BurnMapPageArgs oData, PageResult oResult) : base(oResult)
        {
            Data = oData;
        }
    }

    /// <summary>
    /// The order of lifecycle calls matters. The constructor builds the layout without the web
    /// view, and the first OnResume attaches the web view through OnLoadComplete and sets
    /// m_bLoaded. Only after that does OnResize size the web view and the Capture button act.
    /// </summary>
    public class BurnMapPage : BasePage
    {
        //****************************
        // UI
        //****************************
        protected PointManVS.ui.WebMapView m_oWebMapView;
        protected StackLayoutEx m_oFooter;
        /// <summary>
        /// Set only on iOS, where the page stack is wrapped in this ScrollView; on other platforms
        /// it stays null.
        /// </summary>
        protected Xamarin.Forms.ScrollView m_oSoftKeyboard;

        //****************************
        // App
        //****************************
        protected App m_oApp;

        //****************************
        // Project
        //****************************
        protected PointManVS.model.ProjectData m_oProject;

        //****************************
        // Loaded?
        //****************************
        protected bool m_bLoaded;
        /// <summary>
        /// m_bLoaded becomes true once the web view and footer are attached. m_bInCapture is set
        /// when a capture starts, so further taps return early.
        /// </summary>
        protected bool m_bInCapture;

        //****************************
        // Layout
        //****************************
        protected StackLayout m_oPage;
        protected StackLayoutEx m_oToolbar;
        protected BurnMapPageArgs m_oArgs;

        //****************************
        // Constructors
        //****************************
        public BurnMapPage(App oApp, BurnMapPageArgs oArgs)
        {
            try
            {
                //****************************
                // Set args
                //****************************
                m_oApp = oApp;
                // oArgs is dereferenced here, so a null args object throws. The exception is
                // caught and the page is left without content.
                m_oProject = oArgs.m_oProject;
                m_oArgs = oArgs;

                //****************************
                // Build page
                //****************************
                RelativeLayout oLayout = this.BuildLayout();
                // The top padding is the status inset, which GetStatusPadding gives as 0.
                this.Padding = new Thickness(0, GetStatusPadding(), 0, 0);
                this.Content = oLayout;
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.BurnMapPage", oException);
            }
        }

        //****************************
        // BuildLayout
        //****************************
        public RelativeLayout BuildLayout()
        {
            // The web view is created here but not yet added to the page. IsGridBurn is true only
            // for map type "grid", and false when there are no args.
            try
            {
                //****************************
                // Create web view
                //****************************
                m_oWebMapView = new PointManVS.ui.WebMapView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Project = m_oProject,
                    PreserveState = true,
                    ImageCaptureMode = true,
                    IsGridBurn = ((m_oArgs != null) ? m_oArgs.m_szMapType == "grid" : false)
                };

                //****************************
                // Controls
                //****************************
                PointManVS.ui.ButtonEx oCancelCmd = new PointManVS.ui.ButtonEx()
                {
                    Text = App.r("menu_cancel")
                };
                oCancelCmd.Clicked += this.OnCancelButtonClicked;
                PointManVS.ui.ButtonEx oCaptureCmd = new PointManVS.ui.ButtonEx()
                {
                    Text = App.r("menu_capture"),
                };
                oCaptureCmd.Clicked += OnCaptureButtonClicked;

                //****************************
                // Action bar
                //****************************
                PointManVS.ui.ButtonEx oPreviewButton = new PointManVS.ui.ButtonEx
                {
                    ImageRC = "ic_image_viewer_btn.png",
                    ImagePressedRC = "ic_image_viewer_btn.png"
                };
                String szTitle = "Capture Map Image";
                // No status images and no commands are passed, so the action bar shows only the
                // icon and title; Cancel and Capture go in the bottom toolbar instead.
                StackLayoutEx oActionBar = BuildActionBar(oPreviewButton, szTitle, null, null);

                //****************************
                // Footer
                //****************************
                float dFooter = GetFooterPadding();
                m_oToolbar = BuildToolBar(new PointManVS.ui.ButtonEx[] { oCancelCmd, oCaptureCmd });

                //****************************
                // Layout
                //****************************
                m_oPage = new StackLayout
                {
                    BackgroundColor = Color.FromRgb(10, 57, 95),
                    Spacing = 1
                };
                // Spacing 1 leaves a one-unit gap between children, and the page's dark blue
                // background shows through it as a line.
                m_oPage.Children.Add(oActionBar);
                RelativeLayout oLayout = new RelativeLayout();
                // On iOS the stack sits inside a ScrollView; on other platforms it is placed
                // directly. In both cases it fills the parent.
                if (App.isIOS() == false)
                {
                    oLayout.Children.Add(m_oPage,
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
                        Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height; }));
                }
                else
                {
                    m_oSoftKeyboard = new Xamarin.Forms.ScrollView();
                    m_oSoftKeyboard.Content = m_oPage;
                    oLayout.Children.Add(m_oSoftKeyboard,
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Width; }),
                        Constraint.RelativeToParent((RelativeLayout oParent) => { return oParent.Height; }));
                }
                // The toolbar is added after the page, so it draws over the bottom of it. Its top
                // is height - 48 - footer; for example, 800 - 48 - 0 = 752.
                oLayout.Children.Add(m_oToolbar,
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((RelativeLayout oParent) =>
                    {
                        // dFooter is captured when the layout is built, so later changes to the
                        // footer inset do not move the toolbar.
                        return oParent.Height - 48 - dFooter;
                    }),
                    Constraint.RelativeToParent((RelativeLayout oParent) =>
                    {
                        return oParent.Width;
                    }),
                    Constraint.RelativeToParent((RelativeLayout oParent) =>
                    {
                        return 48;
                    })
                );
                oLayout.BackgroundColor = Color.Black;
                return oLayout;
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.BuildLayout", oException);
            }
            return null;
        }

        //****************************
        // OnResume
        //****************************
        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                // OnResize runs first; before loading, it only sets padding. The first resume then
                // attaches the web view without explicit size requests until the next resize.
                // Later resumes pass the previous page's result on to the web view.
                OnResize();
                if (m_bLoaded == false)
                {
                    OnLoadComplete(true);
                }
                else
                {
                    m_oWebMapView?.OnResume(oPrevPageResult);
                }
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnResume", oException);
            }
        }

        //****************************
        // OnPause
        //****************************
        public override void OnPause()
        {
            try
            {
                // Only the web view is paused. BasePage.OnPause, which stops a running slide, is
                // not called by this override.
                m_oWebMapView?.OnPause();
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnPause", oException);
            }
        }

        //****************************
        // OnDestroy
        //****************************
        public override void OnDestroy()
        {
            try
            {
                // Forwards teardown to the web view, if one was created.
                m_oWebMapView?.OnDestroy();
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnDestroy", oException);
            }
        }

        //****************************
        // OnAppearing
        //****************************
        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnAppearing", oException);
            }
        }

        //****************************
        // OnResize
        //****************************
        protected override void OnResize()
        {
            try
            {
                base.OnResize();

                //****************************
                // Use the Width and Height
                //****************************
                float dWidth = GetFullWidth();

                //****************************
                // Actions Bar
                //****************************
                float dActionPadding = GetStatusPadding();

                //****************************
                // Footer
                //****************************
                float dLeft = GetLeftPadding();
                float dRight = GetRightPadding();

                //****************************
                // Update padding
                //****************************
                Padding = new Thickness(0, dActionPadding, 0, 0);
                // The side insets go on the iOS ScrollView, so both sides of the web view are
                // inset together.
                if (m_oSoftKeyboard != null)
                {
                    m_oSoftKeyboard.Padding = new Thickness(dLeft, 0, dRight, 0);
                }

                //****************************
                // Layout
                //****************************
                if (m_bLoaded == true)
                {
                    //****************************
                    // Size of table
                    //****************************
                    int nTableHeader = 51;
                    // Width is the full width minus the side insets. Height is the stored page
                    // height minus the status inset, the 51 reserved above the web view, and the
                    // footer; for example, 800 high with zero insets gives 749.
                    float dFooter = GetFooterPadding();
                    m_oWebMapView.WidthRequest = dWidth - dLeft - dRight;
                    m_oWebMapView.HeightRequest = m_dHeight - dActionPadding - nTableHeader - dFooter;
                    // m_oFooter is always set here, because OnLoadComplete creates it before
                    // setting m_bLoaded.
                    m_oFooter.HeightRequest = dFooter;
                    // Forces a new layout pass so the changed size requests take effect.
                    m_oPage.ForceLayout();
                }
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnResize", oException);
            }
        }

        //****************************
        // OnLoadComplete
        //****************************
        protected async void OnLoadComplete(bool bResult)
        {
            try
            {
                if (bResult == true)
                {
                    //****************************
                    // Footer size
                    //****************************
                    float dFooter = GetFooterPadding();

                    // In form mode the web view bypasses the stack and goes into the root
                    // RelativeLayout, with every constraint computed by OnWebLayout. The stack
                    // turns black, so the areas around the letterboxed view show black. The cast
                    // assumes BuildLayout produced the content.
                    if (m_oArgs.m_bIsForm)
                    {
                        m_oPage.BackgroundColor = Color.Black;
                        ((RelativeLayout)Content).Children.Add(m_oWebMapView,
                            Constraint.RelativeToParent((RelativeLayout oParent) => OnWebLayout(oParent, "left")),
                            Constraint.RelativeToParent((RelativeLayout oParent) => OnWebLayout(oParent, "top")),
                            Constraint.RelativeToParent((RelativeLayout oParent) => OnWebLayout(oParent, "width")),
                            Constraint.RelativeToParent((RelativeLayout oParent) => OnWebLayout(oParent, "height")));
                    }
                    else
                    {
                        // Otherwise the web view is simply appended to the stack, below the action
                        // bar.
                        m_oPage.Children.Add(m_oWebMapView);
                    }
                    // The footer's height equals the footer inset, so with an inset of 0 it takes
                    // no space.
                    m_oFooter = new StackLayoutEx
                    {
                        Padding = new Thickness(0, -1, 0, 0),
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = dFooter,
                        BackgroundColor = Color.FromRgb(10, 57, 95)
                    };
                    m_oPage.Children.Add(m_oFooter);
                    // This flag is set only after m_oFooter exists, which OnResize relies on when
                    // it sets the footer height.
                    m_bLoaded = true;

                    //****************************
                    // Grid will go grab the screen capture
                    //****************************
                    if (m_oArgs.m_szMapType == "grid")
                    {
                        //****************************
                        // Wait for the map to finish rendering
                        //****************************
                        await Task.Delay(500);
                        // Grid mode never waits for the user. After 500 ms the screen is captured
                        // on the main thread, m_bWasSaved records the result, and the page pops
                        // with OK if the capture saved and Cancel if it did not.
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                bool bSaved = m_oWebMapView.OnCaptureScreen(m_oArgs.m_szDataFile, m_oArgs.m_szMapType);
                                m_oArgs.m_bWasSaved = bSaved;
                                BurnMapPageResult oResult = new BurnMapPageResult(m_oArgs,
                                    (bSaved ? BasePageResult.PageResult.OK : BasePageResult.PageResult.Cancel));
                                m_oApp.pop(oResult);
                            }
                            catch (Exception oException)
                            {
                                App.e("BurnMapPage.OnLoadComplete", oException);
                            }
                        });
                    }
                }
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnLoadComplete", oException);
            }
        }
        /// <summary>
        /// Returns one coordinate of a box with the args' aspect ratio, fitted and centred in the
        /// space between the top band (50 plus status inset) and the bottom band (48 plus footer
        /// inset). The whole fit is recomputed on each of the four constraint calls, and an unknown
        /// szType returns 0.
        /// </summary>
        public double OnWebLayout(RelativeLayout oParent, string szType)
        {
            try
            {
                //****************************
                // Status bar
                //****************************
                double dStatusBar = 50 + GetStatusPadding();

                //****************************
                // Footer
                //****************************
                double dFooter = 48 + GetFooterPadding();

                //****************************
                // Get the current 
                //****************************
                double dCurrentHeight = oParent.Height - dStatusBar - dFooter;
                double dCurrentWidth = oParent.Width;

                //****************************
                // Figure out new height/width
                //****************************
                double dPageRatio = m_oArgs.m_dWidth / m_oArgs.m_dHeight;
                double dCurrentRatio = dCurrentWidth / dCurrentHeight;
                double dLeft = 0;
                double dTop = 0;
                // When the page is wider than the space, the width stays and the height shrinks,
                // centred vertically. For example, a 400x702 space (ratio 0.57) with page ratio 1
                // gives height 702*0.57 = 400 and top margin (702-400)/2 = 151, so "top" returns
                // 50+151 = 201.
                if (dPageRatio > dCurrentRatio)
                {
                    double dWasHeight = dCurrentHeight;
                    dCurrentHeight *= dCurrentRatio / dPageRatio;
                    dTop = Math.Abs(dCurrentHeight - dWasHeight) * 0.5;
                }
                else
                {
                    // Otherwise the height stays and the width shrinks, centred horizontally. For
                    // example, a 400x702 space with page ratio 0.25 gives width 400/(0.57/0.25) =
                    // 175.5, which equals 702*0.25, and left = (400-175.5)/2 = 112.25.
                    double dWasWidth = dCurrentWidth;
                    dCurrentWidth /= dCurrentRatio / dPageRatio;
                    dLeft = Math.Abs(dWasWidth - dCurrentWidth) * 0.5;
                }
                if (szType == "left")
                {
                    return dLeft;
                }
                if (szType == "top")
                {
                    // Only "top" adds the top band, because the box sits below the action bar;
                    // "left" is measured from the parent's edge.
                    return dStatusBar + dTop;
                }
                if (szType == "width")
                {
                    return dCurrentWidth;
                }
                if (szType == "height")
                {
                    return dCurrentHeight;
                }
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnWebLayout", oException);
            }
            return 0;
        }

        //****************************
        // OnCancelButtonClicked
        //****************************
        public void OnCancelButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // Cancel always reports not saved and returns the same args object, with a Cancel
                // result.
                m_oArgs.m_bWasSaved = false;
                BurnMapPageResult oResult = new BurnMapPageResult(m_oArgs, BasePageResult.PageResult.Cancel);

                m_oApp.pop(oResult);
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnCancelButtonClicked", oException);
            }
        }

        //****************************
        // OnCaptureButtonClicked
        //****************************
        public async void OnCaptureButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // Ignores taps before the web view is attached, and any tap after a capture has
                // started.
                if ((m_bLoaded == false) || (m_bInCapture))
                {
                    return;
                }
                // The flag is set before the delay, so taps that arrive during the wait return
                // early.
                m_bInCapture = true;
                // The map controls and the toolbar are hidden so they are not in the captured
                // image. They are not shown again, because the page pops right after the capture.
                m_oWebMapView.OnHideControls();
                if (m_oToolbar != null)
                {
                    m_oToolbar.IsVisible = false;
                }
                // The 500 ms wait comes between hiding the controls and calling OnCaptureScreen.
                await Task.Delay(500);
                bool bResult = m_oWebMapView.OnCaptureScreen(m_oArgs.m_szDataFile, m_oArgs.m_szMapType);
                // The capture result decides both m_bWasSaved and whether the page pops with OK or
                // Cancel.
                m_oArgs.m_bWasSaved = bResult;
                BurnMapPageResult oResult = new BurnMapPageResult(m_oArgs,
                    (bResult ? BasePageResult.PageResult.OK : BasePageResult.PageResult.Cancel));
                m_oApp.pop(oResult);
            }
            catch (Exception oException)
            {
                App.e("BurnMapPage.OnCaptureButtonClicked", oException);
            }
        }
    }
}
