using Android.App;
using Android.Content;
using Android.OS;

namespace PointManVS.Droid.auth
{
    /// <summary>
    /// Binds ZalbeZoAuthenticator for the account store: the service answering
    /// "android.accounts.AccountAuthenticator", with Resources/xml/authenticator.xml naming the
    /// account type.
    /// </summary>
    [Service(Exported = true)]
    [IntentFilter(new string[] { "android.accounts.AccountAuthenticator" })]
    [MetaData("android.accounts.AccountAuthenticator", Resource = "@xml/authenticator")]
    public class ZalbeZoAuthenticatorService : Service
    {
        public override IBinder OnBind(Intent oIntent)
        {
            return new ZalbeZoAuthenticator(this).IBinder;
        }
    }
}
