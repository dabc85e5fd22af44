/*
 * Runs a license check as an AsyncTask. The background step asks the app's license manager to
 * check the license, refreshing when m_bRefresh is set. The completion step hands the boolean
 * result to the callback given at construction, and an exception in the check is logged and
 * reported as false.
 */
using System;
using PointManVS.utils;
using Android.Content.Res;
using Android.Graphics;
using System.Security.Cryptography;
using System.Net.Security;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using HtmlAgilityPack;
using PointManVS.db;

namespace PointManVS.ui {
    public class ReadLicenseAsync : AsyncTask {
        /// <summary>
        /// Read in the background step, so it must be set before the task is executed.
        /// </summary>
        public bool m_bRefresh;

        public ReadLicenseAsync(AsyncTask_onComplete fnCallback) : base(fnCallback) {

        }

        protected override bool RunInBackground() {
            try {
                return App.get().getLicenseMgr().CheckLicense(m_bRefresh);
            } catch (Exception ex) {
                App.e("ReadLicenseAsync.RunInBackground", ex);
            }
            return false;
        }

        protected override void OnPostExecute(bool bResult) {
            try {
                if (m_oCallbackFn != null) {
                    m_oCallbackFn(this, bResult);
                }
            } catch (Exception ex) {
                App.e("ReadLicenseAsync.OnPostExecute", ex);
            }
        }
    }
}
