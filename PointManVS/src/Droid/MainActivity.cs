/*
 * Hosts the shared Xamarin.Forms App on Android. It wires the App's transition and sound hooks to
 * platform code, and passes permission requests and child-activity results back to callers through
 * single-slot callback fields. OnCreate publishes the instance through a static reference and
 * loads the App; OnResume starts the App once per process. A caller hands a callback to
 * getPermissions, getBackgroundLocationPermission or startActivityForResult, and when Android
 * reports back, OnRequestPermissionsResult or OnActivityResult invokes that stored callback and
 * then clears it. Notification extras on the launch intent and on later intents go to the App's
 * notification manager.
 */
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Essentials;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Locations;
using Android.Provider;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Util;

using PointManVS.db;


namespace PointManVS.Droid
{
    /// <summary>
    /// Orientation and screen-size changes are declared as handled, so rotation does not recreate
    /// the activity and rerun OnCreate. With SingleInstance launch mode, a relaunch reaches the
    /// running instance through OnNewIntent rather than creating a second one.
    /// </summary>
    [Activity(Name = "com.lorvadex.pointman.MainActivity", Label = "PointMan", Icon = "@drawable/icon", MainLauncher = true, LaunchMode = LaunchMode.SingleInstance, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/PointManAppThemeSplash.NoTitleBar")]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
        public delegate void MainActivity_OnGetPermissions(bool bResult);
        /// <summary>
        /// Holds the one pending callback for permission request code 0. A second getPermissions
        /// call before the result arrives replaces the first, so only the latest caller is
        /// notified.
        /// </summary>
        public MainActivity_OnGetPermissions OnGetPermissions = null;
        public delegate void MainActivity_OnGetBackgroundLocationPermission(bool bResult);
        /// <summary>
        /// Pending callback for request code 1, the background-location request; it follows the
        /// same single-slot rule as OnGetPermissions.
        /// </summary>
        public MainActivity_OnGetBackgroundLocationPermission OnGetBackgroundLocationPermission = null;
        public delegate void MainActivity_OnGetActivityResult(bool bSuccess, int nRequestCode, Result oResultCode, Intent oData);
        /// <summary>
        /// Pending callback for StartActivityForResult, shared by every request code, which is why
        /// the callback receives the request code to tell results apart.
        /// </summary>
        public MainActivity_OnGetActivityResult OnGetActivityResult = null;

        /// <summary>
        /// Static, so it survives activity recreation within the process and App.start runs only on
        /// the first OnResume.
        /// </summary>
        protected static bool g_bRunOnce = false;
        /// <summary>
        /// Set at the start of OnCreate and read by get() and getDrawResId; it stays null until an
        /// instance has been created.
        /// </summary>
        protected static MainActivity g_oThis = null;
        /// <summary>
        /// Each player is created lazily on the first OnPlaySound call for its code and reused on
        /// every later call.
        /// </summary>
        private Android.Media.MediaPlayer m_oAudioPlayerError;
        private Android.Media.MediaPlayer m_oAudioPlayerNormal;
        private Android.Media.MediaPlayer m_oAudioPlayerNotify;
        private Android.Media.MediaPlayer m_oAudioPlayerSuccess;

        public static MainActivity get()
        {
            return g_oThis;
        }

        //*************************************************************************************
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                // Assigned before base.OnCreate so that code reached during initialization can
                // already obtain the activity through get().
                g_oThis = this;
                base.OnCreate(bundle);

                // Set up transition event handlers...
                App.OnStartTransition = new App.App_OnStartTransition(OnStartTransition);
                App.OnEndTransition = new App.App_OnEndTransition(OnEndTransition);
                App.OnPlaySound = new App.App_OnPlaySound(OnPlaySound);

                // Xamarin.Forms must be initialized before LoadApplication constructs the App. The
                // hooks assigned above are already in place by then, so the App can call them from
                // its first moment.
                Xamarin.Forms.Forms.Init(this, bundle);

                LoadApplication(new App(ApplicationContext, this, false));

                // Only the launch intent is checked here; intents delivered to the already-running
                // instance arrive through OnNewIntent instead.
                ReceiveNotificationFromIntent(Intent);

                int nVersion;
                nVersion = db.ShpWriterDroid.Version();
                App.e("MainActivity.OnCreate", "ShapeLib Version: " + nVersion.ToString());

                PointManVS.db.Proj4 oProj = PointManVS.db.Proj4.get();
                // Proj4.get returns a shared instance, and locking it keeps this version query
                // from running at the same time as other code that locks the same object.
                lock (oProj)
                {
                    nVersion = oProj.Version();
                }
                App.e("MainActivity.OnCreate", "Proj4Lib Version: " + nVersion.ToString());

                // AdjustResize makes the window shrink when the soft keyboard opens, so content is
                // resized rather than hidden behind the keyboard.
                Window.SetSoftInputMode(SoftInput.AdjustResize);
            }
            catch (Exception oException)
            {
                // An exception at any step is logged, and the steps after the failing one are
                // skipped.
                App.e("MainActivity.OnCreate", oException);
            }
        }

        protected override void OnNewIntent(Intent oIntent)
        {
            ReceiveNotificationFromIntent(oIntent);
        }

        //***************************************************************************************
        private void ReceiveNotificationFromIntent(Intent oIntent)
        {
            try
            {
                // Both the "title" and "message" extras are required. An intent with no extras, or
                // with only one of the two, is ignored.
                if (oIntent?.Extras != null && oIntent.HasExtra("title") && oIntent.HasExtra("message"))
                {
                    PointManVS.ui.OSNotificationManager oManager = App.get().getOSNotificationMgr();
                    string szTitle = oIntent.Extras.GetString("title");
                    string szMessage = oIntent.Extras.GetString("message");
                    oManager.ReceiveNotification(szTitle, szMessage);
                }
            }
            catch (Exception oException)
            {
                App.e("MainActivity.ReceiveNotificationFromIntent", oException);
            }
        }

        //***************************************************************************************
        protected override void OnResume()
        {
            try
            {
                base.OnResume();

                // App.start runs on the first resume only. Later resumes skip it, including
                // resumes after the activity is recreated, because the flag is static.
                if (!g_bRunOnce)
                {
                    App.get().start();
                    g_bRunOnce = true;
                }
            }
            catch (Exception oException)
            {
                App.e("MainActivity.OnResume", oException);
            }
        }

        //***************************************************************************************
        public static int getDrawResId(string szID, string pResourcename, string pPackageName)
        {
            try
            {
                // Uses the static instance, so before OnCreate has run this throws, and the catch
                // returns -1. The drawable is looked up by name in the app's own package.
                // GetIdentifier returns 0 when no resource has that name, so an unknown name
                // yields 0, not -1.
                Context oContext = get().BaseContext;
                return oContext.Resources.GetIdentifier(szID, "drawable", oContext.PackageName);
            }
            catch (Exception oException)
            {
                App.e("MainActivity.getDrawResId", oException);
            }

            return -1;
        }

        //***************************************************************************************
        public bool havePermissions()
        {
            try
            {
                // Returns true only when all seven permissions that getPermissions requests are
                // granted; a single denied one, or an exception, gives false.
                if ((this.CheckSelfPermission(Manifest.Permission.AccessFineLocation) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.AccessCoarseLocation) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.ReadExternalStorage) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.WriteExternalStorage) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.Camera) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.ReadPhoneState) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.CallPhone) == Permission.Granted))
                {
                    return true;
                }
            }
            catch (Exception oException)
            {
                App.e("MainActivity.havePermissions", oException);
            }

            return false;
        }

        //***************************************************************************************
        public bool haveRequiredPermissions()
        {
            try
            {
                // Same check as havePermissions but without the camera permission, so the app
                // passes this check with the camera denied.
                if ((this.CheckSelfPermission(Manifest.Permission.AccessFineLocation) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.AccessCoarseLocation) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.ReadExternalStorage) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.WriteExternalStorage) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.ReadPhoneState) == Permission.Granted) &&
                    (this.CheckSelfPermission(Manifest.Permission.CallPhone) == Permission.Granted))
                {
                    return true;
                }
            }
            catch (Exception oException)
            {
                App.e("MainActivity.haveRequiredPermissions", oException);
            }

            return false;
        }

        //***************************************************************************************
        public bool shouldShowBackgroundLocationDisclosure()
        {
            try
            {
                // If background location is already granted, no disclosure is needed and the
                // method returns false.
                if (this.CheckSelfPermission(Manifest.Permission.AccessBackgroundLocation) != Permission.Granted)
                {
                    utils.IsolatedStorageSettings oSettings = utils.IsolatedStorageSettings.ApplicationSettings;
                    if (oSettings != null)
                    {
                        lock (oSettings)
                        {
                            bool bBLPResIssueDeclarationShown = oSettings.GetBoolean("AndroidBackgroundLocationRequested", false);
                            // The disclosure is due when background location has never been
                            // requested, or when it has been requested and Android reports that a
                            // rationale should be shown. Example: flag true and rationale false,
                            // as Android reports after the user chose not to be asked again,
                            // returns false. A null settings object also returns false.
                            if (bBLPResIssueDeclarationShown == false || (bBLPResIssueDeclarationShown == true && this.ShouldShowRequestPermissionRationale(Manifest.Permission.AccessBackgroundLocation)))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                App.e("MainActivity.shouldShowBackgroundLocationDisclosure", oException);
            }

            return false;
        }

        //***************************************************************************************
        public void getPermissions(MainActivity_OnGetPermissions onGetPermissions)
        {
            try
            {
                OnGetPermissions = onGetPermissions;
                // This list matches what havePermissions checks, and request code 0 routes the
                // result to OnGetPermissions.
                string[] aPermissions = { Manifest.Permission.AccessFineLocation,
                                          Manifest.Permission.AccessCoarseLocation,
                                          Manifest.Permission.ReadExternalStorage,
                                          Manifest.Permission.WriteExternalStorage,
                                          Manifest.Permission.Camera,
                                          Manifest.Permission.ReadPhoneState,
                                          Manifest.Permission.CallPhone };
                this.RequestPermissions(aPermissions, 0);
            }
            catch (Exception oException)
            {
                App.e("MainActivity.getPermissions", oException);
            }
        }

        //***************************************************************************************
        public void getBackgroundLocationPermission(MainActivity_OnGetBackgroundLocationPermission onGetBackgroundLocationPermission)
        {
            try
            {
                OnGetBackgroundLocationPermission = onGetBackgroundLocationPermission;
                string[] aPermissions = { Manifest.Permission.AccessBackgroundLocation };

                utils.IsolatedStorageSettings oSettings = utils.IsolatedStorageSettings.ApplicationSettings;
                if (oSettings != null)
                {
                    lock (oSettings)
                    {
                        // The flag is written and committed before the request so that
                        // shouldShowBackgroundLocationDisclosure can tell a first request from a
                        // repeated one.
                        oSettings.PutBoolean("AndroidBackgroundLocationRequested", true);
                        oSettings.Commit();
                    }
                }

                // Request code 1 routes the result to OnGetBackgroundLocationPermission.
                this.RequestPermissions(aPermissions, 1);
            }
            catch (Exception oException)
            {
                App.e("MainActivity.getBackgroundLocationPermission", oException);
            }
        }

        //*******************************************************************************************
        public override void OnRequestPermissionsResult(int nRequestCode, string[] aPermissions, Permission[] aGrantResults)
        {
            try
            {
                // The result is true only if every permission in the request was granted. An empty
                // result array, for example when a request is interrupted, counts as false.
                bool bResult = aGrantResults.Length > 0;
                for (int x = 0; x < aGrantResults.Length; x++)
                {
                    bResult &= (aGrantResults[x] == Permission.Granted);
                    // aPermissions and aGrantResults are parallel arrays, so index x pairs each
                    // permission name with its grant state for the log.
                    App.e("Permissions", aPermissions[x] + ": " + (aGrantResults[x] == Permission.Granted).ToString());
                }

                // Each callback is cleared after it is invoked, so it fires at most once per
                // request. A result with any other request code is logged but notifies nobody.
                if (nRequestCode == 0)
                {
                    OnGetPermissions?.Invoke(bResult);
                    OnGetPermissions = null;
                }
                else if (nRequestCode == 1)
                {
                    OnGetBackgroundLocationPermission?.Invoke(bResult);
                    OnGetBackgroundLocationPermission = null;
                }
            }
            catch (Exception oException)
            {
                App.e("MainActivity.onRequestPermissionsResult", oException);
            }
        }

        //*******************************************************************************************
        public void startActivityForResult(Intent oIntent, int nRequestCode, MainActivity_OnGetActivityResult onActivityResult)
        {
            try
            {
                OnGetActivityResult = onActivityResult;
                // With a null intent nothing is launched, and the callback simply stays stored.
                if (oIntent != null)
                {
                    StartActivityForResult(oIntent, nRequestCode);
                }
            }
            catch (Android.Content.ActivityNotFoundException oException)
            {
                // When no installed activity can handle the intent, the caller is told at once
                // with bSuccess false, request code -1, Canceled and no data.
                OnGetActivityResult?.Invoke(false, -1, Result.Canceled, null);
                App.e("MainActivity.launchActivityForResult", oException);
            }
            catch (Exception oException)
            {
                App.e("MainActivity.launchActivityForResult", oException);
            }
        }

        //*******************************************************************************************
        protected override void OnActivityResult(int nRequestCode, Result oResultCode, Intent oData)
        {
            try
            {
                base.OnActivityResult(nRequestCode, oResultCode, oData);
                // bSuccess is true for every returned result, including Canceled, so callers must
                // check oResultCode themselves.
                OnGetActivityResult?.Invoke(true, nRequestCode, oResultCode, oData);
                OnGetActivityResult = null;
            }
            catch (Exception oException)
            {
                App.e("MainActivity.OnActivityResult", oException);
            }
        }

        //*******************************************************************************************
        public void OnStartTransition()
        {
            try
            {
                // Draws the current screen into a bitmap of the root view's size and makes it the
                // window background. The last frame then stays visible behind the views during the
                // transition; a failure only loses that effect.
                var root = Window.DecorView.RootView;

                var screenshot = Bitmap.CreateBitmap(root.Width, root.Height, Bitmap.Config.Argb8888);
                var canvas = new Canvas(screenshot);
                root.Draw(canvas);

                Drawable layer = new BitmapDrawable(Resources, screenshot);

                Window.SetBackgroundDrawable(layer);
            }
            catch
            {
                // not critical.
            }
        }

        //*******************************************************************************************
        public void OnEndTransition()
        {
            try
            {
                var root = Window.DecorView.RootView;

                // Replaces the snapshot with a bitmap of the same size filled with one fixed
                // opaque color, which becomes the window background once the transition ends.
                var screenshot = Bitmap.CreateBitmap(root.Width, root.Height, Bitmap.Config.Argb8888);

                var canvas = new Canvas(screenshot);
                canvas.DrawARGB(255, 0x0a, 0x39, 0x5f);

                Drawable layer = new BitmapDrawable(Resources, screenshot);
                Window.SetBackgroundDrawable(layer);
            }
            catch (Exception oException)
            {
                App.e("MainActivity.OnEndTransition", oException);
            }
        }

        //*******************************************************************************************
        public override void OnBackPressed()
        {
            // Back presses go to the App instead of the base handler, so the base behaviour of
            // finishing the activity is not invoked here.
            App.get().OnBackPressed();
        }

        //*******************************************************************************************
        public void OnPlaySound(int nSound)
        {
            try
            {
                // Sound codes 1 to 4 each map to their own cached player. Any other code leaves
                // oPlayer null, and nothing plays.
                MediaPlayer oPlayer = null;

                if (1 == nSound)
                {
                    if (m_oAudioPlayerError == null)
                    {
                        // The legacy music stream type ties playback to the media volume rather
                        // than the ringer or notification volume.
                        AudioAttributes attributes = new AudioAttributes.Builder().SetLegacyStreamType(Android.Media.Stream.Music).Build();
                        m_oAudioPlayerError = MediaPlayer.Create(this, PointManVS.Droid.Resource.Raw.GeneralAlert23);
                        m_oAudioPlayerError.SetAudioAttributes(attributes);
                    }
                    oPlayer = m_oAudioPlayerError;
                }
                else if (2 == nSound)
                {
                    if (m_oAudioPlayerNormal == null)
                    {
                        AudioAttributes attributes = new AudioAttributes.Builder().SetLegacyStreamType(Android.Media.Stream.Music).Build();
                        m_oAudioPlayerNormal = MediaPlayer.Create(this, PointManVS.Droid.Resource.Raw.GeneralNotify07);
                        m_oAudioPlayerNormal.SetAudioAttributes(attributes);
                    }
                    oPlayer = m_oAudioPlayerNormal;
                }
                else if (4 == nSound)
                {
                    if (m_oAudioPlayerNotify == null)
                    {
                        AudioAttributes attributes = new AudioAttributes.Builder().SetLegacyStreamType(Android.Media.Stream.Music).Build();
                        // Codes 4 and 3 load their sounds by a numeric resource id, where codes 1
                        // and 2 use the generated Resource constants.
                        m_oAudioPlayerNotify = MediaPlayer.Create(this, 2131492866);
                        m_oAudioPlayerNotify.SetAudioAttributes(attributes);
                    }
                    oPlayer = m_oAudioPlayerNotify;
                }
                else if (3 == nSound)
                {
                    if (m_oAudioPlayerSuccess == null)
                    {
                        AudioAttributes attributes = new AudioAttributes.Builder().SetLegacyStreamType(Android.Media.Stream.Music).Build();
                        m_oAudioPlayerSuccess = MediaPlayer.Create(this, 2131492867);
                        m_oAudioPlayerSuccess.SetAudioAttributes(attributes);
                    }
                    oPlayer = m_oAudioPlayerSuccess;
                }

                if (oPlayer != null)
                {
                    // A player that is still playing is paused and rewound first, so a repeated
                    // request restarts the sound from the beginning instead of letting it carry
                    // on.
                    if (oPlayer.IsPlaying == true)
                    {
                        oPlayer.Pause();
                        oPlayer.SeekTo(0);
                    }
                    oPlayer.Start();
                }
            }
            catch (Exception oException)
            {
                App.e("AppDelegate.PlaySound", oException);
            }
        }
    }
}
