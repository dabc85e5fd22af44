/*
 * StackLayout with background image, corner radius, per-corner rounding flags and shadow settings.
 * All four corner flags start true, the radius starts at zero and shadow starts off.
 */
using Android.Views;
using Xamarin.Forms;
namespace PointManVS.ui
{
    public class StackLayoutEx : StackLayout
    {
        public string BackgroundImageRC { get; set; }
        public bool CornerRadiusLeftTop { get; set; } = true;
        public bool CornerRadiusRightTop { get; set; } = true;
        public bool CornerRadiusLeftBottom { get; set; } = true;
        public bool CornerRadiusRightBottom { get; set; } = true;
        public int CornerRadius { get; set; }
        public bool Shadow { get; set; }
    }
}
