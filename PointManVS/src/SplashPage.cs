/*
 * Displays a static splash layout: a background image set on the root layout, with a pinstripe
 * image stretched across the top at a height of 1. The resume, pause and destroy overrides do
 * nothing; OnAppearing only calls the base implementation inside a try block.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Essentials;

using PointManVS.model;
using PointManVS.ui;
using PointManVS.json;

namespace PointManVS
{
    public class SplashPage : BasePage
    {
        protected App m_oApp;

        public SplashPage(App oApp)
        {
            try
            {
                m_oApp = oApp;

                RelativeLayout m_oContainer = BuildLayout();
                Content = m_oContainer;
            }
            catch (Exception oException)
            {
                App.e("SplashPage.SplashPage", oException);
            }
        }

        public RelativeLayout BuildLayout()
        {
            try
            {
                // The image is opened from the asset stream only when it is loaded, with a width
                // request of 320 and a height request of 1.
                Image m_oImage = new Image() { Source = ImageSource.FromStream(() => App.getAssetStream("login_bg_pinstripe.png")), Aspect = Aspect.AspectFit, WidthRequest = 320, HeightRequest = 1 };

                RelativeLayoutEx oReturn = new RelativeLayoutEx()
                {
                    BackgroundImageRC = "login_bg.png"

                };
                // Pinned at the origin, as wide as the parent, and held at a constant height of 1.
                oReturn.Children.Add(
                    m_oImage,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((oParent) =>
                    {
                        return oParent.Width;
                    }),
                    Constraint.Constant(1));



                return oReturn;
            }
            catch (Exception oException)
            {
                App.e("SplashPage.BuildLayout", oException);
            }
            return null;
        }


        /// <summary>
        /// There is no work on resume; the page keeps no state to restore.
        /// </summary>
        public override void OnResume(BasePageResult oPrevPageResult = null)
        {
        }

        public override void OnPause()
        {
        }

        public override void OnDestroy()
        {
        }

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();
            }
            catch (Exception oException)
            {
                App.e("SplashPage.OnAppearing", oException);
            }
            return;
        }


    }
}
