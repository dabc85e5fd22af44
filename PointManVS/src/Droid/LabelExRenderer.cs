using Android.Content;
using Android.Views;
using Xamarin.Forms.Platform.Android;

using PointManVS.ui;

[assembly: Xamarin.Forms.ExportRenderer(typeof(PointManVS.ui.LabelEx), typeof(PointManVS.Droid.LabelExRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// Applies the LabelEx padding as native padding, converted from dip to px.
    /// </summary>
    class LabelExRenderer : LabelRenderer
    {
        public LabelExRenderer(Context oContext) : base(oContext) { }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Label> e)
        {
            try {
                base.OnElementChanged(e);

                if (e.NewElement != null)
                {
                    var oEle = e.NewElement as LabelEx;
                    var oControl = Control as View;

                    // Converts dip to px by truncation, e.g. 10 dip at density 2.75 gives 27 px.
                    oControl.SetPadding(dip2px(oEle.Padding.Left), dip2px(oEle.Padding.Top),
                        dip2px(oEle.Padding.Right), dip2px(oEle.Padding.Bottom));
                }
            }
            catch (System.Exception er) {
                App.e("LabelExRenderer.OnElementChanged", er);
            }
        }

        private int dip2px(double dip) { return (int)(Resources.DisplayMetrics.Density * dip);}
    }
}
