// Stand-in for Android starting the app: it does Android's part and no more. It sets the data
// folder, creates the launcher activity (Droid/MainActivity) as Android would, runs its OnCreate,
// OnStart and OnResume on the main looper (the UI thread), and prints the page that is shown (its
// type and title) each time it changes, until it is stopped.
using System;
using System.IO;
using System.Threading;
using Android.OS;
using PointManVS.Droid;
using Xamarin.Forms;

namespace AndroidHost
{
    public static class Program
    {
        private static readonly Handler g_oHandler = new Handler(Looper.MainLooper);

        public static int Main(string[] aArgs)
        {
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("POINTMAN_DATA")))
            {
                System.Environment.SetEnvironmentVariable("POINTMAN_DATA",
                    Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".pointman"));
            }
            Console.WriteLine("Data folder: " + System.Environment.GetEnvironmentVariable("POINTMAN_DATA"));

            Start(oPage => Console.WriteLine("Page shown: " + oPage.GetType().FullName + " \"" + oPage.Title + "\""));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Launches MainActivity on the main looper and reports every new page that the
        /// application shows.
        /// </summary>
        public static void Start(Action<Page> fnOnPageShown)
        {
            g_oHandler.Post(() =>
            {
                MainActivity oActivity = new MainActivity();
                oActivity.PerformCreate(null);
                oActivity.PerformStart();
                oActivity.PerformResume();
            });

            Page oShown = null;
            new Timer(_ => g_oHandler.Post(() =>
            {
                Page oPage = Xamarin.Forms.Application.Current?.MainPage;
                if (oPage != null && oPage != oShown)
                {
                    oShown = oPage;
                    fnOnPageShown(oPage);
                }
            }), null, 0, 100);
        }
    }
}
