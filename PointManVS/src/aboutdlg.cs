using System;

using Xamarin.Forms;
using PointManVS.ui;
using PointManVS.utils;

namespace PointManVS
{
    class AboutDlg : AppDlg
    {
        /// <summary>
        /// The base receives an empty title and text, because Init supplies the real content.
        /// </summary>
        public AboutDlg() : base("", "") {}

        /// <summary>
        /// The parameters are ignored. An exception at any step is logged under AboutDlg.Show, and
        /// the remaining steps, including base.Init, are skipped.
        /// </summary>
        public override void Init(string szTitle, string szText, View oView)
        {
            try
            {
                // The asset stream is opened through the ImageSource factory delegate, and
                // AspectFit keeps the logo's proportions inside the 290 by 119 box.
                Xamarin.Forms.Image oLogoView = new Xamarin.Forms.Image
                {
                    Source      = ImageSource.FromStream(() => App.getAssetStream("about_logo.png")),
                    WidthRequest= 290,
                    HeightRequest= 119,
                    Aspect      = Aspect.AspectFit
                };

                Label oTitle = new Label
                {
                    Text                = App.r("txt_about_header"),
                    TextColor           = Color.FromHex("#000000"),
                    FontSize            = 24,
                    FontAttributes      = FontAttributes.Bold,
                    HorizontalOptions   = LayoutOptions.StartAndExpand,
                    VerticalOptions     = LayoutOptions.Center,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
                };

                // This label shows the version text on one line and the device ID on the next,
                // capped at two lines by MaxLines. When GetDeviceIdText returns an empty string,
                // the second line is blank. iOS uses size 11 and other platforms use 13.
                Label oVersion = new Label
                {
                    Text                = App.r("txt_about_version") + App.GetAppVersion() + "\n" + GetDeviceIdText(),
                    TextColor           = Color.FromHex("#000000"),
                    FontSize            = App.isIOS() ? 11 : 13,
                    MaxLines            = 2,
                    HorizontalOptions   = LayoutOptions.StartAndExpand,
                    VerticalOptions     = LayoutOptions.Center,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
                };

                Label oLink = new Label
                {
                    Text                = "https://www.vendor.example/privacy",
                    TextColor           = Color.FromHex("#0645AD"),
                    FontSize            = App.isIOS() ? 11 : 13,
                    HorizontalOptions   = LayoutOptions.StartAndExpand,
                    VerticalOptions     = LayoutOptions.Center,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
                };
                var tapLink = new TapGestureRecognizer();
                // The handler is async, so the try/catch stops a failed launch from escaping the
                // event handler, and the failure is only logged.
                tapLink.Tapped += async (s, e) => {
                    try { await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.vendor.example/privacy")); }
                    catch(Exception ex) { App.e("WebShopViewRenderer.linkTapped", ex); }
                };
                oLink.GestureRecognizers.Add(tapLink);


                Label oFooter = new Label
                {
                    Text                = App.r("txt_about_copy_footer"),
                    TextColor           = Color.FromHex("#000000"),
                    FontSize            = 8,
                    HorizontalOptions   = LayoutOptions.StartAndExpand,
                    VerticalOptions     = LayoutOptions.Center,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center
                };

                StackLayoutEx oContentLayout  = new StackLayoutEx
                {
                    WidthRequest        = 260,
                    BackgroundColor     = Color.FromHex("#cccccc"),
                    Padding             = new Thickness(15, 5, 15, 0),
                    Spacing             = 15,
                    Children            = { oTitle, oVersion, oLink, oFooter },
                    Orientation         = StackOrientation.Vertical,
                };

                // The outer panel rounds only its top corners and stacks the logo above the text
                // panel, using the same grey as that panel.
                StackLayoutEx oContent  = new StackLayoutEx
                {
                    CornerRadius        = 10,
                    CornerRadiusLeftBottom  = false,
                    CornerRadiusRightBottom = false,
                    BackgroundColor     = Color.FromHex("#cccccc"),
                    Padding             = new Thickness(5, 15, 5, 25),
                    Spacing             = 0,
                    Children            = { oLogoView, oContentLayout },
                    Orientation         = StackOrientation.Vertical,
                };
                oContent.ForceLayout();

                // The inherited padding is set to zero and the background to the panel's grey
                // before base.Init runs.
                m_oContentPadding           = new Thickness(0,0,0,0);
                m_oContentBackgroundColor   = Color.FromHex("#cccccc");

                base.Init("", null, oContent);
                // The close button and the hidden title bar are applied only after base.Init has
                // set up the dialog.
                SetCloseBtn(App.r("menu_close"), null);
                HideTitlebar();
            }
            catch(Exception e) { App.e("AboutDlg.Show", e); }
        }

        /// <summary>
        /// Returns "ID: " followed by the device UID, or an empty string when UidUtils.deviceUid
        /// returns null or throws. A thrown exception is logged, not rethrown.
        /// </summary>
        public string GetDeviceIdText()
        {
            string szText = "";
            try
            {
                string szUUID = UidUtils.deviceUid();
                if (szUUID != null)
                {
                    szText = "ID: " + szUUID;
                }
            }
            catch (Exception e)
            {
                App.e("AboutDlg.GetDeviceIdText", e);
            }

            return szText;
        }
    }
}
