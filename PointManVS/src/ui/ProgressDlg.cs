/*
 * Shows a busy indicator, a spinning image beside a one-line message, in a popup over the active
 * page's RelativeLayout. Show centres it behind a dimmed overlay, while ShowToastStyle puts it
 * near the bottom over a backdrop that closes it when tapped. Both use the same fields, and while
 * m_oView is set a further call to either only replaces the text through Update. A timer ticks
 * every 16 ms and posts Animate to the main thread to turn the spinner. Hide stops the timer,
 * removes the popup and clears the fields so the next call rebuilds everything.
 */
using System;
using Xamarin.Forms;
using System.Threading;

namespace PointManVS.ui
{
    public class ProgressDlg
    {
        /// <summary>
        /// The message label. Update writes to it, so an Update before any show throws and is only
        /// logged.
        /// </summary>
        protected Label           m_oLabel;
        protected PopupLayout     m_oPopup;
        /// <summary>
        /// Non-null while a popup is shown; both show methods test it to choose between building a
        /// new popup and updating the text.
        /// </summary>
        protected RelativeLayout  m_oView;
        protected Image           m_oSpinner;
        protected Timer           m_oTimer;
        /// <summary>
        /// Current spinner angle in degrees, reset to 0 on each show and kept at or below 360 by
        /// Animate.
        /// </summary>
        protected double          m_dRotation;

        /// <summary>
        /// When a popup is already up, including one from ShowToastStyle, only the text changes;
        /// its position and style stay.
        /// </summary>
        public void Show(String szText)
        {
            try
            {
                if (m_oView != null)
                {
                    Update(szText);
                    return;
                }

                // Precondition: the active page's Content must be a RelativeLayout that the
                // overlay can be added to and removed from.
                m_oView = App.get().getActivePage().Content as RelativeLayout;

                GridEx oBox = new GridEx { BackgroundColor   = Color.FromRgba(0,0,0,0.85),
                                           Padding           = new Thickness(20,15,30,15),
                                           VerticalOptions    = LayoutOptions.Center,
                                           ColumnSpacing     = 18,
                                           CornerRadius      = 10 };

                oBox.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                oBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                oBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                m_oSpinner        = new Image { Source  = ImageSource.FromStream(() => App.getAssetStream("spinner.png")),
                                                Aspect  = Aspect.AspectFit,
                                                WidthRequest   = 32,
                                                HeightRequest  = 32,
                                                VerticalOptions = LayoutOptions.Center };

                // NoWrap keeps the message on one line, so long text widens the auto-sized column
                // instead of wrapping.
                m_oLabel          = new Label { TextColor       = Color.White,
                                                Text            = szText,
                                                FontSize        = 16,
                                                LineBreakMode   = LineBreakMode.NoWrap,
                                                VerticalOptions = LayoutOptions.Center };

                oBox.Children.Add(m_oSpinner,0,0);
                oBox.Children.Add(m_oLabel,1,0);

                // Full-page overlay tinted black at 40% alpha, sized to the page by the two
                // RelativeToParent constraints.
                m_oPopup = new PopupLayout { Content = new RelativeLayout { BackgroundColor = Color.FromRgba(0,0,0,0.4) }};
                m_oView.Children.Add(m_oPopup,
                                     Constraint.Constant(0),
                                     Constraint.Constant(0),
                                     Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
                                     Constraint.RelativeToParent((oParent) => { return oParent.Height; }));

                // Centred both ways: a 360 by 640 parent and a 200 by 60 box put it at (80, 290).
                m_oPopup.ShowPopup(oBox, 
                                   Constraint.RelativeToParent((oParent) => { return (oParent.Width - oBox.Width) / 2; }),
                                   Constraint.RelativeToParent((oParent) => { return (oParent.Height - oBox.Height) / 2; }));

                m_dRotation = 0;
                // Timer callbacks run off the UI thread, so each tick posts Animate to the main
                // thread, where the spinner may be changed. The first tick comes after 16 ms, then
                // one every 16 ms.
                m_oTimer = new Timer(o => { Device.BeginInvokeOnMainThread(() => { Animate(); }); }, this, 16, 16);
            }
            catch (Exception e)
            {
                App.e("ProgressDlg.Show", e);
            }
        }

        /// <summary>
        /// Builds the same box as Show but places it 105 above the bottom, over a nearly
        /// transparent backdrop.
        /// </summary>
        public void  ShowToastStyle(String szText)
        {
            try
            {
                int nOffset = 105;

                if (m_oView != null)
                {
                    Update(szText);
                    return;
                }

                m_oView = App.get().getActivePage().Content as RelativeLayout;

                GridEx oBox = new GridEx { BackgroundColor   = Color.FromRgba(0,0,0,0.85),
                                           Padding           = new Thickness(20,15,30,15),
                                           VerticalOptions    = LayoutOptions.Center,
                                           ColumnSpacing     = 18,
                                           CornerRadius      = 10 };

                oBox.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                oBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                oBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                m_oSpinner        = new Image { Source  = ImageSource.FromStream(() => App.getAssetStream("spinner.png")),
                                                Aspect  = Aspect.AspectFit,
                                                WidthRequest   = 32,
                                                HeightRequest  = 32,
                                                VerticalOptions = LayoutOptions.Center };

                m_oLabel          = new Label { TextColor       = Color.White,
                                                Text            = szText,
                                                FontSize        = 16,
                                                LineBreakMode   = LineBreakMode.NoWrap,
                                                VerticalOptions = LayoutOptions.Center };

                oBox.Children.Add(m_oSpinner,0,0);
                oBox.Children.Add(m_oLabel,1,0);

                RelativeLayout oBackground = new RelativeLayout { BackgroundColor = Color.FromRgba(0,0,0,0.01) };
                m_oPopup  = new PopupLayout { Content = oBackground };

                TapGestureRecognizer oTap = new TapGestureRecognizer();
                // Tapping the backdrop calls Hide, which also stops the timer.
                oTap.Tapped += (oSender, oArgs) => { Hide(); };
                oBackground.GestureRecognizers.Add(oTap);

                m_oView.Children.Add(m_oPopup, 
                                     Constraint.Constant(0), 
                                     Constraint.Constant(0),
                                     Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
                                     Constraint.RelativeToParent((oParent) => { return oParent.Height; }));

                // Anchored near the bottom: with a parent 640 high and a box 60 high, y is 640 -
                // 60 - 105 = 475.
                m_oPopup.ShowPopup(oBox, 
                                   Constraint.RelativeToParent((oParent) => { return (oParent.Width - oBox.Width) / 2; }),
                                   Constraint.RelativeToParent((oParent) => { return (oParent.Height - oBox.Height) - nOffset; }));

                m_dRotation = 0;
                m_oTimer = new Timer(o => { Device.BeginInvokeOnMainThread(() => { Animate(); }); }, this, 16, 16);
            }
            catch (Exception e)
            {
                App.e("ProgressDlg.ShowToastStyle", e);
            }
        }

        
        /// <summary>
        /// Each tick turns the spinner 5.76 degrees; at one tick per 16 ms a full turn takes 62.5
        /// ticks, about 1000 ms.
        /// </summary>
        public void Animate()
        {
            try
            {
                // Ticks already posted to the main thread can still arrive after Hide has disposed
                // the timer. Because Hide clears m_oSpinner, those late ticks stop here.
                if (m_oSpinner == null)
                {
                    return;
                }

                m_dRotation += 5.76f;
                // Wraps by subtracting 360: 357.12 + 5.76 = 362.88 becomes 2.88.
                if (m_dRotation > 360)
                {
                    m_dRotation -= 360;
                }

                m_oSpinner.Rotation = m_dRotation;
            }
            catch(Exception e)
            {
                App.e("ProgressDlg.Animate", e);
            }
        }

        public void Update(String szText)
        {
            try
            {
                m_oLabel.Text = szText;
            }
            catch (Exception e)
            {
                App.e("ProgressDlg.Update", e);
            }
        }

        /// <summary>
        /// The timer is disposed first so no new ticks are posted, then the spinner is cleared for
        /// ticks already queued. When nothing is shown, Hide only resets the label.
        /// </summary>
        public void Hide()
        {
            try
            {
                if (m_oTimer != null)
                {
                    m_oTimer.Dispose();
                    m_oTimer = null;
                }

                if (m_oSpinner != null)
                {
                    m_oSpinner = null;
                }

                if (m_oPopup != null)
                {
                    m_oPopup.DismissPopup();

                    // Clearing m_oView is what makes the next show build a new popup instead of
                    // only updating the text.
                    m_oView.Children.Remove(m_oPopup);
                    m_oPopup = null;
                    m_oView = null;
                }

                m_oLabel = null;
            }
            catch (Exception e)
            {
                App.e("ProgressDlg.Hide", e);
            }
        }
    }
}
