using System;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Views;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using PointManVS.ui;

[assembly: ExportRenderer(typeof(PointManVS.ui.GridEx), typeof(PointManVS.Droid.GridExRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// Grid renderer that draws a rounded, per-corner background with an optional image, using a
    /// plain Android View as the native control.
    /// </summary>
    class GridExRenderer : ViewRenderer<Grid, global::Android.Views.View>
    {
        public GridExRenderer(Context oContext) : base(oContext) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Grid> e)
        {
            try
            {
                base.OnElementChanged(e);

                if (base.Control == null) { base.SetNativeControl(new global::Android.Views.View(this.Context)); }

                if (e.NewElement != null)
                {
                    var oElement = e.NewElement as GridEx;
                    var oControl = Control;
                    var szBgImage = oElement.BackgroundImageRC;

                    if (oElement.CornerRadius != 0)
                    {
                        int radius = dip2px(oElement.CornerRadius);
                        // RoundRectShape takes x,y radius pairs in the order top-left, top-right,
                        // bottom-right, bottom-left.
                        float[] aryRadii = new float[]
                        {
                            radius, radius, radius, radius, radius, radius, radius, radius
                        };

                        if(!oElement.CornerRadiusLeftTop) { aryRadii[0] = aryRadii[1] = 0; }
                        if(!oElement.CornerRadiusRightTop) { aryRadii[2] = aryRadii[3] = 0; }
                        // Index 6-7 is the bottom-left pair in RoundRectShape order, so this flag
                        // controls that corner; 4-5 are governed by CornerRadiusRightBottom.
                        if(!oElement.CornerRadiusLeftBottom) { aryRadii[6] = aryRadii[7] = 0; }
                        if(!oElement.CornerRadiusRightBottom) { aryRadii[4] = aryRadii[5] = 0; }

                        var shapeDrawable = new ShapeDrawable(
                              new RoundRectShape(aryRadii, 
                                    null, null));
                        shapeDrawable.Paint.Color = (oElement.BackgroundColor.ToAndroid());

                        if (szBgImage != null)
                        {
                            var oBmp = BitmapFactory.DecodeStream(App.getAssetStream(szBgImage));
                            BitmapShader shader = new BitmapShader(oBmp, Shader.TileMode.Clamp, Shader.TileMode.Clamp);

                            // A white paint lets the clamped bitmap shader show its own colours;
                            // the image is not scaled to the view.
                            shapeDrawable.Paint.Color = new Android.Graphics.Color(255, 255, 255, 255);
                            shapeDrawable.Paint.SetStyle(Paint.Style.Fill);
                            shapeDrawable.Paint.SetShader(shader);
                        }

                        // Clearing the Forms colour stops it from covering the rounded drawable
                        // with a square background.
                        oElement.BackgroundColor = Xamarin.Forms.Color.Transparent;
                        oControl.SetBackground(shapeDrawable);
                    }
                    else if (szBgImage != null)
                    {
                        oControl.SetBackground(Drawable.CreateFromStream(App.getAssetStream(szBgImage), szBgImage));
                    }
                }
            }
            catch (Exception er)
            {
                App.e("GridExRenderer.OnElementChanged", er);
            }
        }

        private int dip2px(float dip)
        {
            return (int)(dip * Resources.DisplayMetrics.Density);
        }
    }
}
