/*
 * RelativeLayout with an ID that ModalBg matches to find its overlay, plus background image and
 * corner radius settings.
 */
using Android.Views;
using Xamarin.Forms;
namespace PointManVS.ui
{
    public class RelativeLayoutEx : RelativeLayout
    {
        public string ID { get; set; }
        public string BackgroundImageRC { get; set; }
        public int CornerRadius { get; set; }
    }
}
