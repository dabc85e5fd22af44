/*
 * Xamarin.Forms view whose methods animate a spinner button, record checkout completion and handle
 * closing. After checkout, a close re-reads the license and then pops the page; otherwise it logs
 * a cancel event and pops at once. onStartProg and onEndProg start and stop a 16 ms timer that
 * rotates m_oSpinner.
 */
using System;
using PointManVS;
using PointManVS.utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using static PointManVS.ui.WebMapView;

namespace PointManVS.ui {
    public class WebShopView : View {
        public bool m_bRunProg, m_bCheckingLicense, m_bCheckoutComplete;
        public ButtonEx m_oCloseBtn, m_oSpinner;
        protected System.Threading.Timer m_oTimer;
        protected double m_dRotation;
        public WebShopViewRenderer_OnWebCallback OnWebCallback;

        // Persisted Metadata
        public bool PreserveState { get; set; }
        public WebShopState PreservedSettingsState { get; set; }

        public void OnDestroy() {
            PreservedSettingsState?.OnDestroy();
            OnWebCallback = null;
        }

        public static readonly BindableProperty UrlFolderCountProperty =
            BindableProperty.Create(nameof(UrlFolderCount), typeof(int), typeof(WebMapView), 0);
        public int UrlFolderCount {
            get {
                return (int)GetValue(UrlFolderCountProperty);
            }
            set {
                SetValue(UrlFolderCountProperty, value);
            }
        }

        public void onStartProg() {
            try {
                m_bRunProg = true;
                m_dRotation = 0.0;
                // The timer ticks every 16 ms on a thread-pool thread, and each tick is posted to
                // the main thread because it changes the spinner.
                m_oTimer = new System.Threading.Timer((o) => {
                    Device.BeginInvokeOnMainThread(() => {
                        onProg();
                    });
                }, this, 16, 16);
            } catch (System.Exception ex) {
                App.e("WebShopView.onStartProg", ex);
            }
        }

        public void onProg() {
            try {
                // Ticks that are queued after onEndProg, or that run before a spinner is assigned,
                // do nothing.
                if (m_bRunProg == false || m_oSpinner == null) {
                    return;
                }

                // Rotation advances 1.92 degrees per tick and wraps back past 360, which is one
                // full turn every 187.5 ticks, about 3 s at 16 ms.
                m_dRotation += 1.92f;
                if (m_dRotation > 360.0) {
                    m_dRotation -= 360.0;
                }
                m_oSpinner.Rotation = m_dRotation;
            } catch (System.Exception ex) {
                App.e("WebShopView.onProg", ex);
            }
        }

        public void onEndProg() {
            try {
                m_bRunProg = false;
                m_oTimer?.Dispose();
                m_oTimer = null;
                m_oSpinner.Rotation = 0;
            } catch (System.Exception ex) {
                App.e("WebShopView.onEndProg", ex);
            }
        }

        public void onCheckOutComplete() {
            try {
                // Relabels the close button so that the next close takes the license-refresh path
                // below.
                m_oCloseBtn.Text = "Done";
                m_bCheckoutComplete = true;
            } catch (System.Exception ex) {
                App.e("WebShopView.onCheckOutComplete", ex);
            }
        }

        public void onClose() {
            try {
                // While a license check runs, further close requests are ignored, so only one
                // check and one pop are started.
                if (m_bCheckingLicense) {
                    return;
                }

                // After checkout, close starts a refreshing license check and logs success. The
                // page is popped later, in onLicenseCheckComplete.
                if (m_bCheckoutComplete) {
                    m_bCheckingLicense = true;
                    onLicenseCheck(true);
                    PointManVS.analytics.AnalyticsManager.get().logEvent(PointManVS.analytics.AnalyticsManager.AppEvents.EVENT_LOCAL_LICENSE_PURCHASE_SUCCESS);
                } else {
                    PointManVS.analytics.AnalyticsManager.get().logEvent(PointManVS.analytics.AnalyticsManager.AppEvents.EVENT_LOCAL_LICENSE_PURCHASE_CANCEL);
                    // Without checkout, a cancel event is logged and the page is popped straight
                    // away.
                    App.get().pop(null, null, null, false, false);
                }
            } catch (System.Exception ex) {
                App.e("WebShopView.onClose", ex);
            }
        }

        public void onAppStorePurchaseComplete() {
            try {
                // Completion must run before onClose so that the close takes the checkout branch.
                onCheckOutComplete();
                onClose();
                App.get().getLicenseMgr().CancelLicenseOSNotification();
            } catch (System.Exception ex) {
                App.e("WebShopView.onAppStorePurchaseComplete", ex);
            }
        }

        public void onLicenseCheck(bool bRefresh) {
            try {
                // The task's callback routes the result to onLicenseCheckComplete. m_bRefresh is
                // set before Execute because the background step reads it.
                ReadLicenseAsync o = new ReadLicenseAsync((AsyncTask oThis, bool bOK) => {
                    onLicenseCheckComplete(bOK);
                });
                o.m_bRefresh = bRefresh;
                o.Execute();
            } catch (System.Exception ex) {
                App.e("WebShopView.onLicenseCheckComplete", ex);
            }
        }

        public void onLicenseCheckComplete(bool bSuccess) {
            try {
                // The page is popped whether the license check succeeded or not.
                App.get().pop(null, null, null, false, false);
            } catch (System.Exception ex) {
                App.e("WebShopView.onLicenseCheckComplete", ex);
            }
        }


        public class WebShopState {
            public virtual void OnDestroy() {
            }
        }

        public delegate void WebShopViewRenderer_OnWebCallback(string szCall);
    }
}
