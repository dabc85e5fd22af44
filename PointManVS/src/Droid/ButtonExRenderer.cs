/*
 * Android renderer for ButtonEx that applies the Forms button's settings to the native button when
 * an element is attached. It fixes the text color, turns off all-caps, and builds a state-list
 * background from the ImageRC and ImagePressedRC asset paths. The drawables built for these paths
 * are kept in two fields, so a later ImageRC change can rebuild the background in a
 * PropertyChanged callback while reusing the pressed image. The same callback keeps Opacity tied
 * to IsEnabled. Any exception during setup is caught and passed to App.e, so a failure can leave
 * the button only partly styled.
 */
using System;

using PointManVS.utils;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Content.Res;
using PointManVS.ui;
using Android.Content;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRendererAttribute(typeof(ButtonEx), typeof(PointManVS.Droid.ButtonExRenderer))]
namespace PointManVS.Droid
{
    class ButtonExRenderer : ButtonRenderer
    {
        /// <summary>
        /// Default-state drawable, replaced whenever ImageRC is set at attachment or later changed
        /// to a non-null path.
        /// </summary>
        protected Drawable m_oIconBg;
        /// <summary>
        /// Pressed-state drawable, built only during attachment; the ImageRC change handler reuses
        /// it so the pressed look survives a new default image.
        /// </summary>
        protected Drawable m_oIconPressedBg;

        //*******************************************
        public ButtonExRenderer(Context o) : base(o)
        {
        }

        //*******************************************
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            ButtonEx oButton;
            string szIconSource;
            
            try
            {
                base.OnElementChanged(e);

                // Control can still be null here, so all-caps is only turned off when the native
                // button exists; it is set again below for the new element.
                if (Control != null)
                    Control.SetAllCaps(false);

                if (e.NewElement != null)
                {
                    oButton = e.NewElement as ButtonEx;

                    Android.Widget.Button oAndroidButton = Control;

                    Xamarin.Forms.Color oColor = (Xamarin.Forms.Color)oButton.TextColor;
                    // Every state set maps to the same color, so the text keeps the Forms
                    // TextColor whether enabled, disabled, unchecked or pressed, replacing any
                    // state-based platform coloring.
                    int[][] oStates = new int[][] 
                    {
                        new int[] { Android.Resource.Attribute.StateEnabled },
                        new int[] { -Android.Resource.Attribute.StateEnabled },
                        new int[] { -Android.Resource.Attribute.StateChecked },
                        new int[] { Android.Resource.Attribute.StatePressed }
                    };
                    // One entry per state set above; the two arrays must keep the same length and
                    // order.
                    int[] colors = new int[]
                    {
                        oColor.ToAndroid(),
                        oColor.ToAndroid(),
                        oColor.ToAndroid(),
                        oColor.ToAndroid()
                    };
                    oAndroidButton.SetTextColor(new Android.Content.Res.ColorStateList(oStates, colors));
                    oAndroidButton.SetAllCaps(false);

                    szIconSource = oButton.ImageRC;
                    string szIconPressSource = oButton.ImagePressedRC;

                    // With neither path set, the native background is left as it is.
                    if (szIconSource != null || szIconPressSource != null)
                    {
                        StateListDrawable drawable = new StateListDrawable();

                        // The pressed state is added before the default one because a
                        // StateListDrawable uses the first entry whose states match, and the empty
                        // default set matches everything; reversing the order would hide the
                        // pressed image.
                        if (szIconPressSource != null)
                        {
                            // Paths that FileUtils.IsPatchNine accepts go through NinePatchChunk;
                            // others are decoded as plain drawables from the asset stream.
                            if (FileUtils.IsPatchNine(szIconPressSource))
                            {
                                m_oIconPressedBg = NinePatchChunk.create9PatchDrawable(Context, App.getAssetStream(szIconPressSource), szIconPressSource);
                                drawable.AddState(new int[] { Android.Resource.Attribute.StatePressed }, m_oIconPressedBg);
                            }
                            else
                            {
                                m_oIconPressedBg = Drawable.CreateFromStream(App.getAssetStream(szIconPressSource), szIconPressSource);
                                drawable.AddState(new int[] { Android.Resource.Attribute.StatePressed }, m_oIconPressedBg);
                            }
                        }

                        if (szIconSource != null)
                        {
                            if (FileUtils.IsPatchNine(szIconSource))
                            {
                                m_oIconBg = NinePatchChunk.create9PatchDrawable(Context, App.getAssetStream(szIconSource), szIconSource);
                                // An empty state set is the fallback for any state not matched by
                                // an earlier entry.
                                drawable.AddState(new int[] { }, m_oIconBg);
                            }
                            else
                            {
                                m_oIconBg = Drawable.CreateFromStream(App.getAssetStream(szIconSource), szIconSource);
                                drawable.AddState(new int[] { }, m_oIconBg);
                            }
                        }

                        oAndroidButton.SetBackground(drawable);
                    }

                    // Disabled buttons are faded to DisabledOpacity rather than restyled; enabled
                    // ones are fully opaque.
                    oButton.Opacity = oButton.IsEnabled ? 1.0f : oButton.DisabledOpacity;

                    oButton.PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs oArgs) =>
                    {
                        // Reads the renderer's current Element instead of the captured button, and
                        // stops if it is no longer a ButtonEx.
                        oButton = Element as ButtonEx;

                        if (oButton == null)
                            return;

                        if (oArgs.PropertyName == "IsEnabled")
                        {
                            oButton.Opacity = oButton.IsEnabled ? 1.0f : oButton.DisabledOpacity;
                            return;
                        }

                        // Only ImageRC changes rebuild the background; a null ImageRC leaves the
                        // current background in place.
                        if (oArgs.PropertyName == "ImageRC")
                        {
                            string szStr = oButton.ImageRC;

                            if (szStr != null)
                            {
                                StateListDrawable drawable = new StateListDrawable();

                                // The pressed drawable from attachment goes first, keeping the
                                // same first-match order as the initial build.
                                if (m_oIconPressedBg != null)
                                {
                                    drawable.AddState(new int[] { Android.Resource.Attribute.StatePressed }, m_oIconPressedBg);
                                }

                                if (FileUtils.IsPatchNine(szStr))
                                {
                                    m_oIconBg = NinePatchChunk.create9PatchDrawable(Context, App.getAssetStream(szStr), szStr);
                                    drawable.AddState(new int[] { }, m_oIconBg);
                                }
                                else
                                {
                                    m_oIconBg = Drawable.CreateFromStream(App.getAssetStream(szStr), szStr);
                                    drawable.AddState(new int[] { }, m_oIconBg);
                                }

                                Control.SetBackground(drawable);
                            }
                        }
                    };
                }
            }
            catch (Exception oEx)
            {
                App.e("ButtonExRenderer.OnElementChanged", oEx);
            }
        }
    }
}
