/*
 * Shows a WebShopView under an action bar with a settings icon and a Cancel button, titled for
 * updating the license. The constructor builds only the header. The first OnResume resizes and
 * then adds the view and footer. The view receives the icon button as its spinner and the Cancel
 * button. Cancel and app store purchase completion are both forwarded to the view, with a plain
 * pop as the fallback when there is no view.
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
    public class ShopPage : BasePage
    {
        protected App m_oApp;

        protected StackLayout m_oPage;
        protected StackLayoutEx m_oFooter;
        protected ScrollView m_oSoftKeyboard;
        /// <summary>
        /// Created in BuildLayout but added to the page only on the first OnResume; OnResize sizes
        /// it either way.
        /// </summary>
        protected WebShopView m_oWebShopView;
        /// <summary>
        /// Set on the first OnResume so the view and footer are added only once.
        /// </summary>
        protected bool m_bInit;
        protected ButtonEx m_oCloseBtn;
        //
        // button to show app settings
        //
        protected ButtonEx m_oIconBtn;

        public ShopPage(App oApp)
        {
            try
            {
                m_oApp = oApp;

                // No top padding is set here; the first OnResume applies it through OnResize.
                RelativeLayout m_oContainer = BuildLayout();
                Content = m_oContainer;
            }
            catch (Exception oException)
            {
                App.e("ShopPage.ShopPage", oException);
            }
        }

        public RelativeLayout BuildLayout()
        {
            try
            {
                //
                // ActionBar (Top Menu)
                //
                m_oCloseBtn = new ButtonEx() { Text = App.r("menu_cancel") };
                m_oCloseBtn.Clicked += OnCloseButtonClicked;

                // This icon button is the one given to the view as m_oSpinner below.
                ButtonEx m_oIconBtn = new ButtonEx() { ImageRC = "ic_settings_btn.png" };
                // Action bar contents: the icon, the fixed title text, and the Cancel button.
                StackLayoutEx oActionBar = BuildActionBar(m_oIconBtn, "Update License", null, m_oCloseBtn);

                //
                //  layout
                //
                m_oWebShopView = new WebShopView()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    PreserveState = true,
                    m_oSpinner = m_oIconBtn,
                    m_oCloseBtn = m_oCloseBtn
                };
                m_oPage = new StackLayout()
                {
                    BackgroundColor = Color.FromRgb(10, 57, 95),
                    Spacing = 1,
                    Children = { oActionBar }
                };

                RelativeLayout oReturn = new RelativeLayout();
                // Android: the page fills the parent directly. On iOS it is wrapped in a
                // ScrollView with the same constraints.
                if (!(App.isIOS()))
                {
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
                App.e("ShopPage.BuildLayout", oException);
            }
            return null;
        }

        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
            try
            {
                // OnResize runs before first-time setup, so on this call m_oFooter is still null.
                // The footer takes its height from GetFooterPadding when it is created below.
                OnResize();

                //
                // the first time onresume is called, add child forms
                //
                if (m_bInit == false)
                {
                    // The view is added below the action bar, and the footer below the view.
                    m_oPage.Children.Add(m_oWebShopView);

                    //
                    // footer
                    //
                    float fFooterPadding = GetFooterPadding();

                    m_oFooter = new StackLayoutEx()
                    {
                        Padding = new Thickness(0, -1, 0, 0),
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = fFooterPadding,
                        BackgroundColor = Color.FromRgb(10, 57, 95),
                    };
                    m_oPage.Children.Add(m_oFooter);

                    m_bInit = true;
                }
                return;
            }
            catch (Exception oException)
            {
                App.e("ShopPage.OnResume", oException);
            }
            return;
        }

        

        public override void OnPause()
        {
        }

        public override void OnDestroy()
        {
            try
            {
                //
                // remove and cleanup page resources.  
                //
                if (m_oWebShopView != null)
                {
                    m_oWebShopView.OnDestroy();
                }
            }
            catch (Exception oException)
            {
                App.e("ShopPage.OnDestroy", oException);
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
                App.e("ShopPage.OnAppearing", oException);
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

                // other layout changes
                int iTitleHeight = 51;
                // Example: full width 768 with side paddings 44 and 44 gives 680. Height 1024 with
                // status 20, title 51 and footer 0 gives 953.
                float fFooterPadding = GetFooterPadding();

                // landscape and portrait
                m_oWebShopView.WidthRequest = fWidth - fLeft - fRight; 
                m_oWebShopView.HeightRequest = m_dHeight - fStatus - iTitleHeight - fFooterPadding;

                // landscape and portrait
                if (m_oFooter != null)
                {
                    m_oFooter.HeightRequest = fFooterPadding;
                }

                // Forces the stack to re-measure with the new size requests.
                m_oPage.ForceLayout();
            }
            catch (Exception oException)
            {
                App.e("ShopPage.OnResize", oException);
            }
            return;
        }

        public void OnCloseButtonClicked(object oSender, EventArgs oEvent)
        {
            try
            {
                // The view is created in BuildLayout, so the pop fallback runs only if BuildLayout
                // failed before creating it.
                if (m_oWebShopView != null)
                {
                    m_oWebShopView.onClose();
                }
                else
                {
                    // The fallback pops without a result.
                    m_oApp.pop(null, null, null, false, false);
                }
            }
            catch (Exception oException)
            {
                App.e("ShopPage.OnLoginButtonClicked", oException);
            }
            return;
        }
        
        
        public void OnAppStorePurchaseComplete()
        {
            try
            {
                if (m_oWebShopView != null)
                {
                    // Purchase completion is handled by the view; this page only forwards it.
                    m_oWebShopView.onAppStorePurchaseComplete();
                }
                else
                {
                    m_oApp.pop(null, null, null, false, false);
                }
            }
            catch (Exception oException)
            {
                App.e("ShopPage.OnAppStorePurchaseComplete", oException);
            }
            return;
        }
    }
}
