using Xamarin.Forms;

namespace PointManVS.ui
{
    /// <summary>
    /// class ButtonCounterEx
    /// </summary>
    public class ButtonCounterEx : ButtonEx
    {
        /// <summary>
        /// BindableProperty for IconCount
        /// </summary>
        public static readonly BindableProperty IconCountProperty =
            BindableProperty.Create("IconCount", typeof(int), typeof(ButtonCounterEx), null, BindingMode.OneWay);

        /// <summary>
        /// IconCount property
        /// </summary>
        public int IconCount
        {
            // The cast requires that the stored value is an int.
            get { return (int)GetValue(IconCountProperty); }
            set { SetValue(IconCountProperty, value); }
        }

    }
}
