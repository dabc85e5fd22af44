/*
 * Writes every JavaScript console message from the web view to the app's error log, prefixed with
 * its source ID and line number, then lets the base WebChromeClient handle it as usual.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Xamarin.Essentials;
using Android.Views.InputMethods;
using Android.Provider;
using Android.Runtime;
using Android.Content;
using Java.Security;
using Javax.Security.Auth.X500;
using Java.Math;
using Java.Util;

namespace PointManVS.Droid.ui
{
    public class WebChromeClientEx : WebChromeClient
    {
        public WebChromeClientEx()
        {
        }

        public override bool OnConsoleMessage(ConsoleMessage oMsg)
        {
            App.e("WebClientEx", "("+ oMsg.SourceId() +":"+ oMsg.LineNumber() +") "+ oMsg.Message());
            return base.OnConsoleMessage(oMsg);
        }
    }
}
