/*
 * Shows a message in a rounded dark box near the bottom of the active page, then fades it out.
 * Show builds the box inside a PopupLayout over a nearly transparent full-page backdrop and starts
 * a 16 ms timer. On each tick, ToastTimerArgs carries the timer, popup and fade progress to
 * Animate, which disposes the timer and removes the popup once opacity hits zero.
 */
using System;
using PointManVS.utils;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace PointManVS.ui {
    public class ToastTimerArgs {
        public System.Threading.Timer m_oAnnTimer;
        public PopupLayout m_oPopup;
        public double m_dAnnOpacity, m_dAnnStepTime, m_dAnnStep;
    }

    public class Toast {
        public static void Show(string szText, int nOffset) {
            try {
                RelativeLayout oView = App.get().getActivePage().Content as RelativeLayout;
                // The width limit is the page width less 34, matching the 17-unit inset on each
                // side where the label is placed.
                Size oSize = TextMeter.MeasureTextSize(szText, oView.Width - 34, 16);
                oSize.Width = oSize.Width + 10;
                // Box height is text height plus 34, with half that as the corner radius, which
                // gives a pill shape: a 20-high line gives 54 and 27.
                RelativeLayoutEx oBox = new RelativeLayoutEx() {
                    Padding = new Thickness(0, 0, 20, 0),
                    BackgroundColor = Color.FromRgba(0, 0, 0, 0.85),
                    HeightRequest = oSize.Height + 34,
                    CornerRadius = (int)((oSize.Height + 34) / 2)
                };
                Label oLbl = new Label() {
                    TextColor = Color.FromRgb(255, 255, 255),
                    Text = szText,
                    FontSize = 16,
                    HeightRequest = oSize.Height,
                    WidthRequest = oSize.Width,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                oBox.Children.Add(oLbl, Constraint.Constant(17), Constraint.Constant(17));
                RelativeLayout oBack = new RelativeLayout();
                oBack.BackgroundColor = Color.FromRgba(0, 0, 0, 0.01);
                PopupLayout oPopup = new PopupLayout(){
                    Content = oBack
                };
                TapGestureRecognizer oGesture = new TapGestureRecognizer();
                // A tap anywhere on the backdrop dismisses and removes the popup without waiting
                // for the fade.
                oGesture.Tapped += (s, e) => {
                    oPopup.DismissPopup();
                    oView.Children.Remove(oPopup);
                };
                oBack.GestureRecognizers.Add(oGesture);
                oView.Children.Add(oPopup, Constraint.Constant(0), Constraint.Constant(0),
                    Constraint.RelativeToParent((oParent) => {
                        return oParent.Width;
                    }),
                    Constraint.RelativeToParent((oParent) => {
                        return oParent.Height;
                    }));
                // The box is centered horizontally, with its bottom edge nOffset units above the
                // bottom of the parent.
                oPopup.ShowPopup(oBox,
                    Constraint.RelativeToParent((oParent) => {
                        return (oParent.Width - oBox.Width) / 2;
                    }),
                    Constraint.RelativeToParent((parent) => {
                        return parent.Height - oBox.Height - nOffset;
                    }));
                ToastTimerArgs dArgs = new ToastTimerArgs() {
                    m_dAnnOpacity = 1.0,
                    m_dAnnStepTime = 0.0, m_dAnnStep = 0.01066666655242443, m_oPopup = oPopup
                };
                // Ticks fire on a timer thread, so Animate is posted to the main thread.
                dArgs.m_oAnnTimer = new System.Threading.Timer((o) => {
                    Device.BeginInvokeOnMainThread(() => {
                        Animate((ToastTimerArgs)o);
                    });
                }, dArgs, 16, 16);
            } catch (Exception ex) {
                App.e("Toast.Show", ex);
            }
        }

        public static void Show(string szText) {
            Show(szText, 50);
        }

        public static void Animate(ToastTimerArgs oArgs) {
            try {
                // Ticks that were already queued when the fade finished arrive after the timer is
                // nulled, and they return here.
                if (oArgs.m_oAnnTimer == null) {
                    return;
                }

                oArgs.m_dAnnStepTime += oArgs.m_dAnnStep;
                //Value should be from 0.0 to 1.0.
                oArgs.m_dAnnOpacity = 1.0 - Math.Pow(oArgs.m_dAnnStepTime, 7.0);
                if (oArgs.m_dAnnOpacity < 0) {
                    oArgs.m_dAnnOpacity = 0;
                }
                oArgs.m_oPopup.Opacity = oArgs.m_dAnnOpacity;
                if (oArgs.m_dAnnOpacity == 0) {
                    oArgs.m_oAnnTimer.Dispose();
                    oArgs.m_oAnnTimer = null;
                    RelativeLayout oView = App.get().getActivePage().Content as RelativeLayout;
                    oArgs.m_oPopup.DismissPopup();
                    oView.Children.Remove(oArgs.m_oPopup);
                }
            } catch (Exception ex) {
                App.e("Toast.Animate", ex);
            }
        }
    }
}
