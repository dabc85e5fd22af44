/*
 * Measures how much space text needs by passing every argument unchanged to
 * TextMeterImplementation.
 */
using PointManVS;
using Xamarin.Forms;
namespace PointManVS.ui {
    public static class TextMeter {
        
        public static Size MeasureTextSize(string text, double width, double fontSize, string fontName = null) {
            return TextMeterImplementation.MeasureTextSize(text, width, fontSize, fontName);
        }
    }
}
