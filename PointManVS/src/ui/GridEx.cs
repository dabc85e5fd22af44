/*
 * A Grid that also carries a background image, per-corner rounding (all four corners on by
 * default) and a shadow setting.
 */
using Xamarin.Forms;

namespace PointManVS.ui
{
    public class GridEx : Grid
    {
        public string BackgroundImageRC { get; set; }
        public int CornerRadius { get; set; }
        public bool CornerRadiusLeftTop { get; set; } = true;
        public bool CornerRadiusRightTop { get; set; } = true;
        public bool CornerRadiusLeftBottom { get; set; } = true;
        public bool CornerRadiusRightBottom { get; set; } = true;
        public bool Shadow { get; set; }
    }
}
