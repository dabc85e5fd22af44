/*
 * Xamarin.Forms view that exposes bindable Uri, Project, UrlFolderCount and Args properties, plus
 * a set of public callback fields for its owner. The lowercase on* methods and playSound are entry
 * points that check their arguments. They then raise the matching callback, start an offline fetch
 * for one report, count open dialogs to show or hide the ModalBg overlay, or play a sound.
 * OnResume forwards results from a returning map page, and OnDestroy clears most callbacks.
 */
using System;
using System.IO;
using PointManVS.db;
using PointManVS.json;
using PointManVS.model;
using Xamarin.Forms;

namespace PointManVS.ui {
    /// <summary>
    /// Base for the object held in PreservedSettingsState. Its OnDestroy does nothing unless
    /// overridden, and WebSearchView.OnDestroy calls it.
    /// </summary>
    public class WebSearchState {
        public ProgressDlg m_oProgDlg;
        public virtual void OnDestroy() {
        }
    }

    public class WebSearchView : View {
        public delegate void WebSearchView_OnSync();
        public delegate void WebSearchView_OnNewReportFeatureComplete(string szNewRowJSON);
        public delegate void WebSearchView_OnReportFeatureDeleted(string szLayerID, string szFID);
        public delegate void WebSearchView_OnClear();
        public delegate void WebSearchView_OnClose(WebSearchView_OnCloseComplete fnOnCloseComplete);
        public delegate void WebSearchView_OnCloseComplete();
        public delegate void WebSearchView_OnSendMapIt(string szLayerID, string szFID);
        public delegate void WebSearchView_OnNewReportFeature(string szReportJSON, string szSearchTermsJSON);
        public delegate void WebSearchView_OnNewNotification();
        public delegate void WebSearchView_OnQuickSearch(string szTerm);
        /// <summary>
        /// Each bindable property stores its value through GetValue/SetValue, so bindings and
        /// change notifications go through Xamarin.Forms.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(WebSearchView), default(string));
        public string Uri {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }
        public static readonly BindableProperty ProjectProperty = BindableProperty.Create(nameof(Project), typeof(ProjectData), typeof(WebSearchView), default(ProjectData));
        public ProjectData Project {
            get { return (ProjectData)GetValue(ProjectProperty); }
            set { SetValue(ProjectProperty, value); }
        }
        public static readonly BindableProperty UrlFolderCountProperty = BindableProperty.Create(nameof(UrlFolderCount), typeof(int), typeof(WebMapView), 0);
        public int UrlFolderCount {
            get {
                return (int)GetValue(UrlFolderCountProperty);
            }
            set {
                SetValue(UrlFolderCountProperty, value);
            }
        }
        public static readonly BindableProperty ArgsProperty =
            BindableProperty.Create(nameof(Args), typeof(SearchPageArgs), typeof(WebSearchView), default(SearchPageArgs));
        public SearchPageArgs Args {
            get {
                return (SearchPageArgs)GetValue(ArgsProperty);
            }
            set {
                SetValue(ArgsProperty, value);
            }
        }
        /// <summary>
        /// Single callback set by RegisterAction; a later registration replaces the earlier one.
        /// </summary>
        private Action<string> m_oAction;
        public WebSearchView_OnSync OnSync;
        public WebSearchView_OnClear OnClear;
        public WebSearchView_OnClose OnClose;
        public WebSearchView_OnCloseComplete OnCloseComplete;
        public WebSearchView_OnSendMapIt OnSendMapIt;
        public WebSearchView_OnNewReportFeature OnNewReportFeature;
        public WebSearchView_OnNewReportFeatureComplete OnNewReportFeatureComplete;
        public WebSearchView_OnReportFeatureDeleted OnReportFeatureDeleted;
        public WebSearchView_OnNewNotification OnNewNotification;
        public WebSearchView_OnQuickSearch OnQuickSearch;

        /// <summary>
        /// Number of dialogs currently open, kept by onOpenDlg and onCloseDlg to decide when the
        /// overlay changes.
        /// </summary>
        public int m_nDialogCount;
        public bool NotifyMode { get; set; }

        // Persisted Metadata
        public bool PreserveState { get; set; }
        public WebSearchState PreservedSettingsState { get; set; }

        public void OnResume(BasePageResult oPrevPageResult = null) {
            try {
                App.e("WebSearchView.OnResume", "resume");
                // Only a MapPageResult with an OK result is acted on. When it reports a new report
                // feature, that takes precedence, and any quick-search term in the same result is
                // ignored.
                if (oPrevPageResult != null && oPrevPageResult is MapPageResult) {
                    MapPageResult oRes = oPrevPageResult as MapPageResult;
                    if (oRes.Result == BasePageResult.PageResult.OK && oRes.Data.m_bNewReportFeature) {
                        OnNewReportFeatureComplete?.Invoke(oRes.Data.m_szNewReportRowJSON);
                    } else if (oRes.Result == BasePageResult.PageResult.OK && oRes.Data.m_szQuickSearch != null) {
                        OnQuickSearch?.Invoke(oRes.Data.m_szQuickSearch);
                    }
                }
            } catch (Exception ex) {
                App.e("WebSearchView.OnResume", ex);
            }
        }

        /// <summary>
        /// Drops the owner's callbacks after giving the preserved state its OnDestroy hook.
        /// </summary>
        public void OnDestroy() {
            PreservedSettingsState?.OnDestroy();
            OnSync = null;
            OnClear = null;
            OnClose = null;
            OnSendMapIt = null;
            OnNewReportFeature = null;
            OnNewReportFeatureComplete = null;
            OnReportFeatureDeleted = null;
            OnQuickSearch = null;
        }
        public void RegisterAction(Action<string> oCallback) {
            m_oAction = oCallback;
        }

        public void InvokeAction(string szData) {
            // Does nothing when no action is registered or the data is null; an empty string is
            // still passed on.
            if (m_oAction == null || szData == null) {
                return;
            }
            m_oAction(szData);
        }
        public void onSyncReport(string szReportJSON) {
            try {
                // Empty text and the literal string "null" are treated like a missing report.
                if (szReportJSON == null || szReportJSON.Length == 0 || szReportJSON == "null") {
                    return;
                }

                GeoReader oReader = (GeoReader)AppData.get().getAppDataReader();

                JSONTokener oTok = new JSONTokener(szReportJSON);
                // The cast throws if the top-level JSON value is not an object; the catch below
                // logs that, and nothing is fetched.
                JSONObject oJSON = (JSONObject)oTok.NextValue();
                if (oJSON == null) {
                    return;
                }

                // The reader turns the JSON into a report, and a null result means no fetch.
                SearchReport oReport = oReader.GetSearchReport(oJSON, false);
                if (oReport == null) {
                    return;
                }

                // The fetch is limited to this one report by passing a one-item ID list.
                System.Collections.Generic.List<string> oSearchReportIDs = new System.Collections.Generic.List<string>();
                oSearchReportIDs.Add(oReport.m_szSearchReportID);

                FetchOfflineDataAsync oTask = new FetchOfflineDataAsync(true, Project, false, false, false, false, false, false, 1, 1, true, oSearchReportIDs, null);
                oTask.start();

            } catch (Exception ex) {
                App.e("WebSearchView.onSyncReport", ex);
            }
        }

        public void onMapIt(string szLayerID, string szFID) {
            try {
                // A missing or empty feature ID is ignored, while the layer ID is passed through
                // even when it is null or empty.
                if (szFID == null || szFID.Length == 0) {
                    return;
                }

                App.e("WebSearchView.onMapIt", szFID);
                OnSendMapIt?.Invoke(szLayerID, szFID);

            } catch (Exception ex) {
                App.e("WebSearchView.onMapIt", ex);
            }
        }

        public void onNewReportFeature(string szActiveReportJSON, string szSearchTermHashJSON) {
            try {
                // Both JSON strings must be present; empty strings still pass.
                if (szActiveReportJSON == null || szSearchTermHashJSON == null) {
                    return;
                }

                OnNewReportFeature?.Invoke(szActiveReportJSON, szSearchTermHashJSON);

            } catch (System.Exception ex) {
                App.e("WebSearchView.onNewReportFeature", ex);
            }
        }

        public void onReportFeatureDeleted(string szLayerID, string szFID) {
            try {
                // Arguments pass through unchecked, including nulls.
                OnReportFeatureDeleted?.Invoke(szLayerID, szFID);

            } catch (Exception ex) {
                App.e("WebSearchView.onReportFeatureDeleted", ex);
            }
        }
        public void onOpenDlg() {
            m_nDialogCount++;
            // Only the first open dialog shows the overlay: open, open, close leaves the count at
            // 1, and the overlay stays.
            if (m_nDialogCount == 1) {
                ModalBg.Show();
            }
        }

        public void onCloseDlg() {
            m_nDialogCount--;
            // Hides the overlay once the count drops below 1. A count driven below 0 by extra
            // closes needs that many more opens before the overlay shows again.
            if (m_nDialogCount < 1) {
                ModalBg.Hide();
            }
        }

        public void playSound(string szSound) {
            try {
                // Names are matched exactly and case-sensitively, and any other value plays
                // nothing.
                if ("ERROR".Equals(szSound)) {
                    App.PlaySound(1);
                } else if ("NORMAL".Equals(szSound)) {
                    App.PlaySound(2);
                } else if ("SUCCESS".Equals(szSound)) {
                    App.PlaySound(3);
                } else if ("NOTIFY".Equals(szSound)) {
                    App.PlaySound(4);
                }
            } catch (System.Exception ex) {
                App.e("JSBridge.playSound", ex);
            }
        }
    }
}
