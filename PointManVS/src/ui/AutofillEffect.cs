using Xamarin.Forms;

namespace PointManVS.ui
{
    /// <summary>
    /// Autofill Effect
    /// </summary>
    public class AutofillEffect : Xamarin.Forms.RoutingEffect
    {
        /// <summary>
        /// Autofill Entry ContentType
        /// </summary>
        public AutofillContentType ContentType { get; set; }

        /// <summary>
        /// Autofill effect constructor
        /// </summary>
        public AutofillEffect() : base($"PointManVS.{nameof(AutofillEffect)}")
        {

        }
    }
}
