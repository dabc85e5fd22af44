/*
 * Android renderer for PickerEx that replaces the native text field's background with images named
 * by ImageRC and ImagePressedRC, ties Opacity to IsEnabled, and reports presses to the Forms
 * element. On release it also passes the control's window position to OnReleased. That position is
 * measured from the top of the visible display frame and converted from pixels to
 * density-independent units. Unlike the button renderer, the drawables are not kept in fields, so
 * the background images are applied once, at attachment.
 */
using Android.Content;
using Android.Content.Res;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System;
using Android.Views;
using PointManVS.utils;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Graphics;
using PointManVS.model;
using PointManVS.ui;
using Android.Util;


[assembly: ExportRenderer(typeof(PointManVS.ui.PickerEx), typeof(PointManVS.Droid.PickerExRenderer))]

namespace PointManVS.Droid
{
    class PickerExRenderer : PickerRenderer
    {

        //*******************************************
        public PickerExRenderer(Context o) : base(o)
        {
        }

        //*******************************************
        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            try
            {
                base.OnElementChanged(e);

                if (e.NewElement != null)
                {
                    PickerEx oPicker = e.NewElement as PickerEx;
                    Android.Widget.EditText oAndroidEditText = Control;

                    // Clearing first means the field shows no default EditText background when
                    // neither image path is set.
                    oAndroidEditText.SetBackground(null);

                    string szIconSource = oPicker.ImageRC;
                    string szIconPressSource = oPicker.ImagePressedRC;

                    if (szIconSource != null || szIconPressSource != null)
                    {
                        StateListDrawable drawable = new StateListDrawable();
                        // Fades out the outgoing state image over 400 milliseconds when the state
                        // changes, for example on release.
                        drawable.SetExitFadeDuration(400);

                        // The pressed entry precedes the empty default set, since the first
                        // matching state entry wins.
                        if (szIconPressSource != null)
                        {
                            if (FileUtils.IsPatchNine(szIconPressSource))
                                drawable.AddState(new int[] { Android.Resource.Attribute.StatePressed }, NinePatchChunk.create9PatchDrawable(Context, App.getAssetStream(szIconPressSource), szIconPressSource));
                            else
                                drawable.AddState(new int[] { Android.Resource.Attribute.StatePressed }, Drawable.CreateFromStream(App.getAssetStream(szIconPressSource), szIconPressSource));
                        }

                        if (szIconSource != null)
                        {
                            if (FileUtils.IsPatchNine(szIconSource))
                                drawable.AddState(new int[] { }, NinePatchChunk.create9PatchDrawable(Context, App.getAssetStream(szIconSource), szIconSource));
                            else
                                drawable.AddState(new int[] { }, Drawable.CreateFromStream(App.getAssetStream(szIconSource), szIconSource));
                        }

                        oAndroidEditText.SetBackground(drawable);
                    }

                    oPicker.Opacity = oPicker.IsEnabled ? 1.0f : oPicker.DisabledOpacity;

                    // Only IsEnabled is acted on; the handler reads Element so it follows the
                    // renderer's current picker.
                    oPicker.PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs oArgs) =>
                    {
                        oPicker = Element as PickerEx;

                        if (oPicker == null)
                            return;

                        if (oArgs.PropertyName == "IsEnabled")
                        {
                            oPicker.Opacity = oPicker.IsEnabled ? 1.0f : oPicker.DisabledOpacity;
                            return;
                        }
                    };

                    // Down and up actions are forwarded to the current element; other actions are
                    // ignored.
                    oAndroidEditText.Touch += delegate (Object sender, Android.Views.View.TouchEventArgs args)
                    {
                        if (args.Event.Action == MotionEventActions.Down)
                        {
                            (Element as PickerEx).OnPressed();
                        }
                        else if (args.Event.Action == MotionEventActions.Up)
                        {
                            // The visible frame's Top is subtracted from the window y, so the
                            // reported position starts below whatever occupies the top of the
                            // window, such as the status bar.
                            Android.Graphics.Rect visibleFrame = new Android.Graphics.Rect();
                            ((Android.App.Activity)Control.Context).Window.DecorView.GetWindowVisibleDisplayFrame(visibleFrame);

                            int top = visibleFrame.Top;

                            int[] controlloc = new int[2];
                            // Example: at density 2.0, a window location of (40, 300) px and a
                            // frame top of 50 px give OnReleased(20, 125).
                            Control.GetLocationInWindow(controlloc);
                            (Element as PickerEx).OnReleased(px2dip(controlloc[0]), px2dip(controlloc[1] - top));
                        }
                    };
                }
            }
            catch (Exception exc)
            {
                App.e("PickerExRenderer.OnElementChanged", exc);
            }
        }

        /// <summary>
        /// Divides by the display density and truncates toward zero in the cast, so 301 px at
        /// density 2.0 gives 150.
        /// </summary>
        private int px2dip(float px)
        {
            float density = Resources.DisplayMetrics.Density;
            return (int)(px / density);
        }
    }
}
