/*
 * Shows the current GPS accuracy in a label on a nearly opaque black background and keeps the most
 * recent fix for callers. Attaching to a window runs onInit, which fetches the shared GpsReader
 * and the label. Start either resumes a paused reader feed or starts the reader, with this view as
 * listener. Stop either pauses or fully stops it. The reader then calls onUpdateGPS, which stores
 * each fix and posts the label text to the main thread. Errors are logged through App.e and not
 * rethrown.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Graphics;
using Android.Widget;
using PointManVS.db;
using PointManVS.model;
using Xamarin.Forms;

namespace PointManVS.Droid.ui
{
    public class GpsView : LinearLayout, GpsReaderListener
    {
        /// <summary>
        /// True between a successful Start and the next Stop; it keeps either call from acting
        /// twice in a row.
        /// </summary>
        protected bool m_bInit = false;
        /// <summary>
        /// Not cleared by Stop, so getLastLocation can still return the last fix after stopping.
        /// </summary>
        protected LocationEx m_oLastLocGPS = null;
        protected GpsReader m_oGpsReader = null;
        protected TextView m_oLabel;

        public GpsView(Context context)
            : base(context)
        {
        }

        public GpsView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public GpsView(Context oContext, IAttributeSet attrs, int defStyle)
            : base(oContext, attrs, defStyle)
        {
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            onInit();
        }

        public void onInit()
        {
            try
            {
                // Get handles.
                m_oGpsReader = GpsReader.get();
                // If the lookup returns null, the next line throws and the catch logs it, leaving
                // the view unstyled.
                m_oLabel = FindViewById<TextView>(2131230980);
                m_oLabel.SetTextColor(Android.Graphics.Color.White);
                // Corner radius in pixels; at density 2.0 this is 20.
                int nR = dip2px(10.0f);
                // Outer radii are x/y pairs for top-left, top-right, bottom-right and bottom-left,
                // so only the bottom-left corner is rounded.
                ShapeDrawable oBackground = new ShapeDrawable(new RoundRectShape(new float[] { 0, 0, 0, 0, 0, 0, nR, nR }, null, null));
                // Alpha 230 of 255 gives nearly opaque black behind the white text.
                oBackground.Paint.Color = Android.Graphics.Color.Argb(230, 0, 0, 0);
                Background = oBackground;
            }
            catch (Exception E) { App.e("GpsView.onInit", E); }
        }

        // User Actions

        public GeoPointPedigree getLastLocation()
        {
            try
            {
                // No fix has arrived yet.
                if (m_oLastLocGPS == null) return null;
                AppSettings oSettings = App.get().getAppSettings();
                return PlaceMarkData.getGpsPoint(oSettings.bShowPedigreeOptions, oSettings, m_oGpsReader, m_oLastLocGPS, null);
            }
            catch (Exception E) { App.e("GpsView.Stop", E); }
            return null;
        }

        public bool Start()
        {
            try
            {
                // When already started, this returns false rather than true.
                if (m_bInit == false)
                {
                    // A connected reader was paused by an earlier Stop(false), so its feed is
                    // resumed instead of restarted.
                    if (m_oGpsReader.isConnected())
                    {
                        App.e("GpsView.Start", "from pause");
                        if (m_oGpsReader.PauseFeed(false, this) == false)
                        {
                            m_oLabel.Text = App.r("");
                            throw new Exception("Failed to restart GPS reader.");
                        }
                    }
                    else
                    {
                        App.e("GpsView.Start", "from start");
                        if (m_oGpsReader.start(this) == false)
                        {
                            m_oLabel.Text = App.r("");
                            throw new Exception("Failed to start GPS reader.");
                        }
                    }
                    m_oLabel.Text = App.r("");
                    // Set only after the reader runs; on failure the exception skips this, so
                    // Start can be tried again.
                    m_bInit = true;
                    return true;
                }
            }
            catch (Exception E) { App.e("GpsView.Start", E); }
            return false;
        }

        public void Stop(bool bExit)
        {
            try
            {
                if (m_bInit == true)
                {
                    if (m_oGpsReader != null)
                    {
                        // bExit forces a full stop; otherwise a connected reader is only paused so
                        // Start can resume it.
                        if(bExit)
                            m_oGpsReader.stop();
                        else if (m_oGpsReader.isConnected())
                            m_oGpsReader.PauseFeed(true, this);
                        else m_oGpsReader.stop();
                    }
                    // The label is changed on the main thread, matching onUpdateGPS, because Stop
                    // can be reached from the reader's callback.
                    Device.BeginInvokeOnMainThread(() => 
                    {
                        try
                        {
                            m_oLabel.Text = "";
                        }
                        catch (Exception E) { App.e("GpsView.Stop", E); }
                    });
                    m_bInit = false;
                }
            }
            catch (Exception E) { App.e("GpsView.Stop", E); }
        }

        // GpsReaderListener

        public void onUpdateGPS(LocationEx oLocation)
        {
            try
            {
                // A null location is treated as the end of the feed and fully stops the reader.
                if (oLocation == null)
                {
                    Stop(true);
                    return;
                }
                m_oLastLocGPS = oLocation;
                AppSettings oSettings = App.get().getAppSettings();
                // Shown when the fix carries no accuracy value.
                string szAccuracy = "NA";
                if (m_oLastLocGPS.hasAccuracy())
                {
                    // Accuracy is passed as metre text, such as "5 m", for conversion to the
                    // configured unit.
                    szAccuracy = PlaceMarkData.getDisplayUoMTxt(oSettings.m_nUnitOfMeasure, "Accuracy", m_oLastLocGPS.getAccuracy() + " m");
                }
                // The text is built before posting, so the main-thread code only assigns it.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        m_oLabel.Text = App.r("txt_accuracy") + ": " + szAccuracy;
                    }
                    catch (Exception E) { App.e("GpsView.onUpdateGPS", E); }
                });
            }
            catch (Exception E) { App.e("GpsView.onUpdateGPS", E); }
        }

        // Protected

        protected string sz(int nRes)
        {
            try
            {
                return Context.GetString(nRes);
            }
            catch (Exception E) { App.e("sz", E); }
            // Returns an empty string when the resource lookup fails.
            return "";
        }

        private int dip2px(float dip)
        {
            // The cast truncates, so 10 dip at density 1.5 gives 15.
            return (int)(dip * Resources.DisplayMetrics.Density);
        }
    }
}
