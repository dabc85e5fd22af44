/*
 * WebView that carries a name for logging, picks the soft keyboard layout from descriptions of the
 * focused HTML field and holds back small touch moves. OnCreateInputConnection reads the four
 * public keyboard fields to choose an input type and returns a BaseInputConnectionEx. OnTouchEvent
 * remembers where a finger went down and consumes moves until it travels more than m_dMinMove on
 * either axis; after that every move goes to the base web view until the finger lifts.
 */
using System;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Xamarin.Essentials;
using Android.Views.InputMethods;
using Android.Content;
using Android.Util;

namespace PointManVS.Droid.ui
{
    public class WebViewEx : WebView
    {
        /// <summary>
        /// Holds MODE_NONE or MODE_DRAG and is reset on every Down and Up.
        /// </summary>
        protected int m_nMode;

        protected const int MODE_NONE = 0;
        protected const int MODE_DRAG = 1;

        protected PointF m_oLastTouch = new PointF();
        protected PointF m_oCurrTouch = new PointF();

        /// <summary>
        /// Threshold in the raw pixel units that GetX and GetY return.
        /// </summary>
        protected float m_dMinMove = 10;

        protected string m_szName = "";

        /// <summary>
        /// Compared with fixed strings using CompareTo; a null value never equals any of them.
        /// </summary>
        public string m_szKeyboardFieldID = "";
        public string m_szKeyboardFieldType = "";
        public string m_szKeyboardFieldSubType = "";
        public string m_szKeyboardFieldDecimal = "";

        public WebViewEx(Context oContext, string szName) : base(oContext)
        {
            m_szName = szName;
        }

        protected override void Dispose(bool bDisposing)
        {
            try {
                App.e("WebMapViewRenderer.Dispose", bDisposing.ToString() +" " + m_szName);
                base.Dispose(bDisposing);
            }
            catch (Exception oEx) {
                App.e("WebMapViewRenderer.Dispose", oEx);
            }
        }

        public override IInputConnection OnCreateInputConnection(EditorInfo oAttrs)
        {
            try {
                // Created first so every branch returns the same connection and only InputType
                // differs.
                IInputConnection oConn =  new BaseInputConnectionEx(this, true);

                oAttrs.ActionLabel = "fuck yu";
                oAttrs.PackageName = "com.drarolor.pointman";
                oAttrs.ImeOptions = (ImeFlags)((int)ImeFlags.NavigateNext);
                 // Combined flags: move to the next field, no fullscreen extract UI, no enter
                 // action and a Done action.
                 oAttrs.ImeOptions = (ImeFlags)((int)ImeFlags.NavigateNext |
                    (int)ImeFlags.NoExtractUi |
                    (int)ImeFlags.NoEnterAction |
                    (int)ImeFlags.ActionDone);

                // Only the "text" type selects by subtype; any other type or unmatched subtype
                // keeps the InputType already in oAttrs.
                if("text".CompareTo(m_szKeyboardFieldType) == 0) {
                    if("phone".CompareTo(m_szKeyboardFieldSubType) == 0) {
                        oAttrs.InputType = Android.Text.InputTypes.ClassPhone;
                        return oConn;
                    }
                    else if("date".CompareTo(m_szKeyboardFieldSubType) == 0) {
                        oAttrs.InputType = Android.Text.InputTypes.DatetimeVariationDate | Android.Text.InputTypes.ClassDatetime;
                        return oConn;
                    }
                    else  if("email".CompareTo(m_szKeyboardFieldSubType) == 0) {
                        oAttrs.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress;
                        return oConn;
                    }
                    else if("number".CompareTo(m_szKeyboardFieldSubType) == 0) {
                        // Non-empty and not "0", e.g. "2", gives a signed decimal keyboard, while
                        // "" or "0" gives signed integers; a null value throws and the base
                        // connection is returned.
                        if(m_szKeyboardFieldDecimal.Length > 0 && "0".CompareTo(m_szKeyboardFieldDecimal) != 0) {
                            oAttrs.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal;
                            return oConn;
                        }
                        oAttrs.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned;
                        return oConn;
                    }
                    else  if("gpslatlong".CompareTo(m_szKeyboardFieldSubType) == 0) {
                        // Coordinate fields get digits with sign and decimal flags.
                        oAttrs.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal;
                        return oConn;
                    }
                }

                return oConn;
            }
            catch (Exception oEx) {
                App.e("WebMapViewRenderer.OnCreateInputConnection", oEx);
            }

            // Reached only after an exception, so oAttrs may already be partly changed when the
            // base connection is built.
            return base.OnCreateInputConnection(oAttrs);
        }

        public override bool OnTouchEvent(MotionEvent oEvent)
        {
            bool bRet = false;
            try {
                m_oCurrTouch.X = oEvent.GetX();
                m_oCurrTouch.Y = oEvent.GetY();

                MotionEventActions oAction = oEvent.ActionMasked;
                switch (oAction) {
                    case MotionEventActions.Down:
                        // Each new gesture starts out of drag mode, with the down point as the
                        // reference.
                        m_nMode = 0;
                        m_oLastTouch.Set(m_oCurrTouch.X, m_oCurrTouch.Y);
                        break;
                    case MotionEventActions.Move:
                        float dX = m_oCurrTouch.X - m_oLastTouch.X;
                        float dY = m_oCurrTouch.Y - m_oLastTouch.Y;
                        // The reference point moves only in drag mode, so the threshold is
                        // measured from the down point, e.g. down at (100,100), a move to
                        // (105,108) is consumed, a move to (112,100) gives dX 12 > 10 and starts
                        // dragging, and every later move passes through.
                        if (m_nMode == MODE_DRAG || Math.Abs(dX) > m_dMinMove || Math.Abs(dY) > m_dMinMove) {
                            m_nMode = MODE_DRAG;
                            m_oLastTouch.Set(m_oCurrTouch.X, m_oCurrTouch.Y);
                        }
                        else {
                            bRet = true;
                        }
                        break;
                    case MotionEventActions.Up:
                        m_nMode = MODE_NONE;
                        break;
                }
            }
            catch (Exception oEx) {
                App.e("WebMapView.onTouch", oEx);
            }

            // When bRet is true the short-circuit skips the base call, so the web view never sees
            // that move.
            return bRet || base.OnTouchEvent(oEvent);
        }
    }
}
