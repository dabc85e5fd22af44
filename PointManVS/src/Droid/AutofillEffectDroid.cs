using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using PointManVS.ui;
using System;
using System.Linq;
using Xamarin.Forms.Platform.Android;

namespace PointManVS.droid
{
    /// <summary>
    /// Xamarin.Forms effect that sets Android autofill hints on an EditText from the ContentType of
    /// the attached AutofillEffect; it does nothing below Android 8.0 (API 26), where autofill does
    /// not exist.
    /// </summary>
    public class AutofillEffectDroid : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                var oEffect = (AutofillEffect)Element.Effects.FirstOrDefault(e => e is AutofillEffect);
                // Autofill properties are only set on API 26 and above; on older devices the
                // effect attaches silently.
                if (oEffect != null && Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    var oEditText = Control as EditText;
                    if (oEditText != null)
                    {
                        // Marked important first so that every hinted case stays eligible; the
                        // None and default branches switch it back off.
                        oEditText.ImportantForAutofill = ImportantForAutofill.Yes;
                        switch(oEffect.ContentType)
                        {
                            case AutofillContentType.None:
                                // None clears the hints and excludes the field, so autofill
                                // services skip it entirely.
                                oEditText.SetAutofillHints(null as string[]);
                                oEditText.ImportantForAutofill = ImportantForAutofill.No;
                                break;
                            case AutofillContentType.Username:
                                oEditText.SetAutofillHints(new string[] { "Username" });
                                break;
                            case AutofillContentType.Password:
                                oEditText.SetAutofillHints(new string[] { "Password" });
                                break;
                            case AutofillContentType.FirstName:
                                oEditText.SetAutofillHints(new string[] { "First name" });
                                break;
                            case AutofillContentType.LastName:
                                oEditText.SetAutofillHints(new string[] { "Last name" });
                                break;
                            case AutofillContentType.EmailAddress:
                                oEditText.SetAutofillHints(new string[] { "Email" });
                                break;
                            case AutofillContentType.PhoneNumber:
                                oEditText.SetAutofillHints(new string[] { "Phone" });
                                break;
                            // Any ContentType not listed is treated the same as None.
                            default:
                                oEditText.SetAutofillHints(null as string[]);
                                oEditText.ImportantForAutofill = ImportantForAutofill.No;
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so a failed effect never breaks page creation.
                App.e("AutofillEffectDroid.OnAttached", e);
            }
        }

        /// <summary>
        /// Restores the platform defaults (Auto, no hints) so a reused control does not keep the
        /// old autofill setup.
        /// </summary>
        protected override void OnDetached()
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    var oEditText = Control as EditText;
                    if (oEditText != null)
                    {
                        oEditText.ImportantForAutofill = ImportantForAutofill.Auto;
                        oEditText.SetAutofillHints(null as string[]);
                    }
                }
            }
            catch (Exception e)
            {
                App.e("AutofillEffectDroid.OnDetached", e);
            }
        }
    }
}
