/*
 * Android renderer for ImageEx that forwards touches on the native image view to the Forms
 * element: a down action calls OnPressed and an up action calls OnReleased.
 */
using System;

using PointManVS.utils;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Content.Res;
using PointManVS.ui;
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRendererAttribute(typeof(ImageEx), typeof(PointManVS.Droid.ImageExRenderer))]
namespace PointManVS.Droid
{
    class ImageExRenderer : ImageRenderer
    {
        //*******************************************
        public ImageExRenderer(Context o) : base(o)
        {
        }

        //*******************************************
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            try
            {
                base.OnElementChanged(e);

                if (e.NewElement != null)
                {
                    ImageEx oButton = e.NewElement as ImageEx;

                    // The handler keeps the element captured at attachment; other actions such as
                    // move or cancel are ignored, so a cancelled touch produces no OnReleased
                    // call.
                    Control.Touch += delegate (Object sender, Android.Views.View.TouchEventArgs args)
                    {
                        if (args.Event.Action == MotionEventActions.Down)
                        {
                            oButton.OnPressed();
                        }
                        else if (args.Event.Action == MotionEventActions.Up)
                        {
                            oButton.OnReleased();
                        }
                    };
                }
            }
            catch (Exception oEx)
            {
                // Setup errors go to App.e instead of propagating, leaving the image without the
                // touch hook.
                App.e("ImageExRenderer.OnElementChanged", oEx);
            }
        }
    }
}
