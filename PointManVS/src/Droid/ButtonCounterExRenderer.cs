using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Widget;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using PointManVS.ui;

[assembly: ExportRenderer(typeof(PointManVS.ui.ButtonCounterEx), typeof(PointManVS.Droid.ButtonCounterExRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// Button renderer that draws a red count badge in the top right corner of the image
    /// background, in both normal and pressed states.
    /// </summary>
    class ButtonCounterExRenderer : ButtonExRenderer
    {
        public ButtonCounterExRenderer(Context c) : base(c){}

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            try
            {
                base.OnElementChanged(e);

                if (Control != null)
                {
                    Control.SetAllCaps(false);
                }

                if (e.NewElement != null)
                {
                    var oEle = e.NewElement as ButtonCounterEx;
                    var oButton = Control;

                    // The badge is built only when the count is positive; a later IconCount change
                    // rebuilds it, including back to a plain image at 0.
                    if (oEle.IconCount > 0) { BuildCountIcons(); }

                    // The handler is never removed, so the element keeps a reference to this
                    // renderer.
                    oEle.PropertyChanged += (sender, oArgs) =>
                    {
                        if (!(Element is ButtonCounterEx)) { return; }

                        if (oArgs.PropertyName == "IconCount") { BuildCountIcons(); }
                    };
                }
            }
            catch (Exception er)
            {
                App.e("ButtonExRenderer.OnElementChanged", er);
            }
        }

        protected void BuildCountIcons()
        {
            try
            {
                var oEle = Element as ButtonCounterEx;
                var oButton = Control;

                m_oIconBg = getCountIcon(oEle, oEle.IconCount, oEle.ImageRC);
                m_oIconPressedBg = getCountIcon(oEle, oEle.IconCount, oEle.ImagePressedRC);

                var oStates = new StateListDrawable();
                // The pressed state is added first because a StateListDrawable picks the first
                // matching state, and the empty state set matches everything.
                if (m_oIconPressedBg != null) { oStates.AddState(new[] { global::Android.Resource.Attribute.StatePressed }, m_oIconPressedBg); }
                if (m_oIconBg != null) { oStates.AddState(new int[] { }, m_oIconBg); }
                oButton.SetBackground(oStates);
            }
            catch (Exception e)
            {
                App.e("ButtonExRenderer.BuildCountIcons", e);
            }
        }

        /// <summary>
        /// Returns null when there is no source. A count of 0 gives the plain image; otherwise the
        /// image is drawn on a bitmap of at least 25×25 px with the number at its right edge.
        /// </summary>
        protected Drawable getCountIcon(ButtonCounterEx oButton, int nUnreadNotifications, string szIconSource)
        {
            try
            {
                if (szIconSource == null || szIconSource.Length == 0) { return null; }
                else if (nUnreadNotifications == 0) { return Drawable.CreateFromStream(App.getAssetStream(szIconSource), szIconSource); }

                var paint = new Paint();
                var paintTxt = new Paint();
                var path = new Path();
                var bounds = new RectF();

                var bg = Drawable.CreateFromStream(App.getAssetStream(szIconSource), szIconSource);
                int width = bg.IntrinsicWidth <= 25 ? 25 : bg.IntrinsicWidth;
                int height = bg.IntrinsicHeight <= 25 ? 25 : bg.IntrinsicHeight;

                Bitmap bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                Canvas canvas = new Canvas(bitmap);

                bg.SetBounds(0, 0, width, height);
                bg.Draw(canvas);

                paintTxt.Reset();
                paintTxt.Flags = PaintFlags.AntiAlias;
                paintTxt.Color = global::Android.Graphics.Color.White;
                paintTxt.TextSize = 9;

                paint.Reset();
                paint.Flags = PaintFlags.AntiAlias;
                paint.Color = new global::Android.Graphics.Color(255, 0, 0, 255);
                paint.SetStyle(Paint.Style.FillAndStroke);

                string text = "" + nUnreadNotifications;

                float left = 0;
                // Text baseline is at 10 px from the top with a 9 px text size, so the badge sits
                // in the top band.
                float bottom = 10;

                paintTxt.GetTextPath(text, 0, text.Length, left, bottom, path);
                path.ComputeBounds(bounds, true);

                var w = bounds.Right - bounds.Left;
                // Shifts the text so its right edge is 8 px from the bitmap's right edge, e.g.
                // width 40 and text 6 wide give move = 26.
                var move = width - w - 8;
                bounds.Left += move;
                bounds.Right += move;
                left += move;

                var c = bounds.Top + (bounds.Bottom - bounds.Top) / 2;
                // A thick round-capped line, 5 px taller than the text, forms the pill behind the
                // digits.
                paint.StrokeWidth = bounds.Bottom - bounds.Top + 5;
                paint.StrokeCap = Paint.Cap.Round;
                canvas.DrawLine(bounds.Left + 1,
                            c, bounds.Right, c, paint);
                canvas.DrawText(text, left, bottom, paintTxt);

                return new BitmapDrawable(this.Resources, bitmap);
            }
            catch (Exception e)
            {
                App.e("ButtonExRenderer.getCountIcon", e);
            }

            return null;
        }

        int px(double dip) 
        {
            try { return (int)(Resources.DisplayMetrics.Density * dip); }
            catch (Exception e){ App.e("px", e); }
            return (int)dip;
        }
    }
}
