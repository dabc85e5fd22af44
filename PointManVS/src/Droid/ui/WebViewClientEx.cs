/*
 * WebViewClient whose page-finished callback has an empty body, so nothing runs and the base
 * implementation is skipped.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Xamarin.Essentials;
using Android.Views.InputMethods;
using PointManVS.model;
using Android.Icu.Util;
using Android.Util;

namespace PointManVS.Droid.ui
{
    public class WebViewClientEx : WebViewClient
    {
        public override void OnPageFinished(WebView oView, string szUrl)
        {
        }

        public WebViewClientEx()
        {
        }
    }
}
