/*
 * Measures text by laying out a throwaway Android TextView with the given font and pixel size
 * under a width limit, then returning its measured width and height.
 */
using Android.App;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using PointManVS;
namespace PointManVS.ui {
    public static class TextMeterImplementation {
        
        static Typeface textTypeface;
        
        public static Xamarin.Forms.Size MeasureTextSize(string text, double width, double fontSize, string fontName = null) {
            TextView t = new TextView(Application.Context);
            t.Typeface = GetTypeface(fontName);
            t.SetText(text, TextView.BufferType.Normal);
            t.SetTextSize(ComplexUnitType.Px, ((float)(fontSize)));
            // AtMost caps the width so long text wraps, while the unspecified height lets the view
            // grow to fit every wrapped line.
            int widthSpec = View.MeasureSpec.MakeMeasureSpec(((int)(width)), MeasureSpecMode.AtMost);
            int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            t.Measure(widthSpec, heightSpec);
            return new Xamarin.Forms.Size(((double)(t.MeasuredWidth)), ((double)(t.MeasuredHeight)));
        }
        
        static Typeface GetTypeface(string fontName) {
            if ((fontName == null)) {
                return Typeface.Default;
            }
            // The first typeface built is cached and then returned for every later non-null font
            // name, whatever that name is.
            if ((textTypeface == null)) {
                textTypeface = Typeface.Create(fontName, TypefaceStyle.Normal);
            }
            return textTypeface;
        }
    }
}
