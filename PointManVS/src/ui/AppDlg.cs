/*
 * Builds a modal dialog with a title bar, a content area and an OK/Cancel button bar, and overlays
 * it on the active page. The content area holds either measured text or a caller's view.
 * Construction calls Init, which only assembles the views into m_oContent; nothing appears until
 * Show adds a dimmed PopupLayout to the page's RelativeLayout and slides m_oContent down into it.
 * Callers may adjust the buttons or the title bar before Show. A click on either button raises its
 * event, then Hide removes the popup and drops the page reference, so showing the same instance
 * again needs Init first.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PointManVS.ui
{
    public class AppDlg
    {
        /// <summary>
        /// Raised by OnPositiveClicked before the dialog hides; SetPositiveBtn adds handlers here,
        /// and each call adds another rather than replacing earlier ones.
        /// </summary>
        public    event EventHandler  OnPositiveBtnClicked;
        public    event EventHandler  OnNegativeBtnClicked;

        /// <summary>
        /// The overlay created by Show; it is non-null only while the dialog is on screen, which is
        /// how Hide knows whether there is anything to remove.
        /// </summary>
        protected PopupLayout         m_oPopup = null;
        /// <summary>
        /// Content of the active page cast to RelativeLayout in Init; it is null if the page
        /// content is another type, in which case Show fails and only logs. Hide clears it.
        /// </summary>
        protected RelativeLayout      m_oView = null;

        protected StackLayoutEx       m_oTitlebar;
        /// <summary>
        /// Read once by Init when the content box is built, so changing it afterwards does not
        /// affect an existing box.
        /// </summary>
        protected Thickness           m_oContentPadding               = new Thickness(20.0,15.0,20.0,15.0);
        protected Color               m_oContentBackgroundColor       = Color.White;
        /// <summary>
        /// The outermost dialog view handed to the popup in Show: oDlg itself, or on Android a
        /// white padded wrapper around it.
        /// </summary>
        protected StackLayoutEx       m_oContent;
        public    GridEx              m_oContentBox;
        public    ButtonEx            m_oPositiveBtn;
        public    ButtonEx            m_oNegativeBtn;

        public AppDlg(String szTitle, String szText)
        {
            // Text dialog: Init measures the text to size the content box.
            Init(szTitle, szText, null);
        }

        public AppDlg(String szTitle, View oContent)
        {
            // The given view is placed in the single cell of the content box, and no height is
            // forced for it.
            Init(szTitle, null, oContent);
        }

        /// <summary>
        /// Builds the whole view tree. Exactly one of szText and oContent is used, and szText wins
        /// whenever it is not null. An exception is logged and leaves later fields unset, so later
        /// calls such as Show or SetPositiveBtn fail and are only logged.
        /// </summary>
        public virtual void Init(String szTitle, String szText, View oContent)
        {
            try
            {
                // Precondition: the active page's Content must be a RelativeLayout, because Show
                // and Hide add and remove the overlay through it.
                m_oView     = App.get().getActivePage().Content as RelativeLayout;

                // Only the top corners are rounded because the bottom flags are cleared; the
                // button bar rounds the opposite pair, so the stacked parts form one rounded box.
                m_oTitlebar = new StackLayoutEx { WidthRequest      = 290,
                                                  HeightRequest     = 30,
                                                  Padding           = new Thickness(10,7,10,7),
                                                  Orientation       = StackOrientation.Horizontal,
                                                  BackgroundImageRC = "action_bar_dlg.png",
                                                  CornerRadius      = 10,
                                                  CornerRadiusLeftBottom = false,
                                                  CornerRadiusRightBottom = false };

                m_oTitlebar.Children.Add(new Label { Text                = szTitle,
                                                     TextColor           = Color.FromRgb(255,255,255),
                                                     FontSize            = 16,
                                                     HorizontalOptions   = LayoutOptions.StartAndExpand,
                                                     VerticalOptions     = LayoutOptions.Center,
                                                     VerticalTextAlignment = TextAlignment.Center,
                                                     HeightRequest       = 30 });

                m_oContentBox = new GridEx { BackgroundColor = m_oContentBackgroundColor,
                                                   Padding = m_oContentPadding,
                                                   VerticalOptions = LayoutOptions.Center };

                // One auto-sized cell: the body holds a single child at row 0, column 0, which
                // SetDlgText later reads back as Children[0].
                m_oContentBox.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                m_oContentBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                if (szText != null)
                {
                    // Measured at width 290 and font size 14, the same values the label below
                    // uses, so the computed height fits the label.
                    Size o = TextMeter.MeasureTextSize(szText, 290, 14, null);

                    // Minimum of 150: a measured height of 80 gives 150, while 200 gives 220,
                    // leaving 20 of room below the text.
                    m_oContentBox.HeightRequest = Math.Max(150, o.Height + 20);
                    m_oContentBox.Children.Add(new Label { Text = szText,
                                                                TextColor = Color.FromRgb(0, 0, 0),
                                                                FontSize = 14,
                                                                WidthRequest = 290,
                                                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                                                VerticalOptions = LayoutOptions.StartAndExpand }, 0, 0);
                }
                else
                {
                    m_oContentBox.Children.Add(oContent, 0, 0);
                }

                // An empty spacer with StartAndExpand takes the leftover width of the button bar,
                // which pushes both buttons to its right end.
                Label oEmpty = new Label { Text                    = "",
                                           FontSize                = 14,
                                           HorizontalOptions       = LayoutOptions.StartAndExpand,
                                           VerticalOptions         = LayoutOptions.Center,
                                           VerticalTextAlignment   = TextAlignment.Center,
                                           LineBreakMode           = LineBreakMode.TailTruncation };


                m_oPositiveBtn                 = new ButtonEx();
                m_oPositiveBtn.Text            = App.r("menu_ok");
                m_oPositiveBtn.TextColor       = Color.FromRgb(34, 34, 34);
                m_oPositiveBtn.FontSize        = 14;
                m_oPositiveBtn.HeightRequest   = 30;
                m_oPositiveBtn.WidthRequest    = 115;
                m_oPositiveBtn.ImageRC         = "dialog_btn.9.png";
                m_oPositiveBtn.ImagePressedRC  = "btn_pressed.png";
                // Wired to this class's handler rather than straight to the event, so each click
                // also hides the dialog after the subscribers run.
                m_oPositiveBtn.Clicked         += OnPositiveClicked;

                m_oNegativeBtn                 = new ButtonEx();
                m_oNegativeBtn.Text            = App.r("menu_cancel");
                m_oNegativeBtn.TextColor       = Color.FromRgb(34, 34, 34);
                m_oNegativeBtn.FontSize        = 14;
                m_oNegativeBtn.HeightRequest   = 30;
                m_oNegativeBtn.WidthRequest    = 115;
                m_oNegativeBtn.ImageRC         = "dialog_btn.9.png";
                m_oNegativeBtn.ImagePressedRC  = "btn_pressed.png";
                m_oNegativeBtn.Clicked         += OnNegativeClicked;

                StackLayoutEx oButtons = new StackLayoutEx();
                oButtons.Padding = new Thickness(6,7,6,7);
                oButtons.Orientation = StackOrientation.Horizontal;
                // Bottom corners only, matching the title bar's top-only rounding.
                oButtons.CornerRadius = 10;
                oButtons.CornerRadiusLeftTop = false;
                oButtons.CornerRadiusRightTop = false;
                oButtons.BackgroundColor = Color.White;
                oButtons.HeightRequest = 30;
                oButtons.BackgroundImageRC = "button_bar.png";
                oButtons.Children.Add(oEmpty);
                oButtons.Children.Add(m_oPositiveBtn);
                oButtons.Children.Add(m_oNegativeBtn);

                // The grey background with a padding of 1 shows as a thin border around the three
                // stacked parts; Spacing 0 keeps them flush.
                StackLayoutEx oDlg = new StackLayoutEx { BackgroundColor = Color.FromRgba(77,77,77,255),
                                                         Padding = new Thickness(1,1,1,1),
                                                         Orientation = StackOrientation.Vertical,
                                                         CornerRadius = 10,
                                                         Shadow = (App.isAndroid() ? false : true),
                                                         Spacing = 0 };
                oDlg.Children.Add(m_oTitlebar);
                oDlg.Children.Add(m_oContentBox);
                oDlg.Children.Add(oButtons);
                oDlg.ForceLayout();

                // Android wraps the dialog in a white, shadowed frame with padding 10; elsewhere
                // the dialog box itself is used and already carries the shadow.
                if (App.isAndroid())
                {
                    StackLayoutEx oWhitebg = new StackLayoutEx { BackgroundColor = Color.White,
                                                                 Orientation = StackOrientation.Vertical,
                                                                 Padding = new Thickness(10,10,10,10),
                                                                 CornerRadius = 10,
                                                                 Shadow = true,
                                                                 Spacing = 0 };
                    oWhitebg.Children.Add(oDlg);
                    oWhitebg.ForceLayout();
                    m_oContent = oWhitebg;
                }
                else
                {
                    m_oContent = oDlg;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller receives a partly built dialog.
                App.e("AppDlg.Show", e);
            }
        }

        /// <summary>
        /// Subscribers run first, then Hide; if a subscriber throws, the exception is logged and
        /// Hide is skipped, so the dialog stays open.
        /// </summary>
        public void OnPositiveClicked(Object oSender, EventArgs oEvent)
        {
            try
            {
                if (OnPositiveBtnClicked != null)
                {
                    OnPositiveBtnClicked(oSender, oEvent);
                }

                Hide();
            }
            catch (Exception e)
            {
                App.e("AppDlg.OnPositiveClicked", e);
            }
        }

        /// <summary>
        /// Same order as OnPositiveClicked: subscribers first, then Hide.
        /// </summary>
        public void OnNegativeClicked(Object oSender, EventArgs oEvent)
        {
            try
            {
                if (OnNegativeBtnClicked != null)
                {
                    OnNegativeBtnClicked(oSender, oEvent);
                }

                Hide();
            }
            catch (Exception e)
            {
                App.e("AppDlg.OnNegativeClicked", e);
            }
        }

        /// <summary>
        /// Renames the Cancel button. A null callback only changes the text, and each non-null one
        /// is added alongside handlers from earlier calls.
        /// </summary>
        public void SetNegativeBtn(String szTitle, EventHandler oCallback)
        {
            try
            {
                m_oNegativeBtn.Text = szTitle;

                if (oCallback != null)
                {
                    OnNegativeBtnClicked += oCallback;
                }
            }
            catch (Exception e)
            {
                App.e("AppDlg.SetNegativeBtn", e);
            }
        }

        /// <summary>
        /// Renames the OK button and adds the callback, if any, to those already registered.
        /// </summary>
        public void SetPositiveBtn(String szTitle, EventHandler oCallback)
        {
            try
            {
                m_oPositiveBtn.Text = szTitle;

                if (oCallback != null)
                {
                    OnPositiveBtnClicked += oCallback;
                }
            }
            catch (Exception e)
            {
                App.e("AppDlg.SetPositiveBtn", e);
            }
        }

        /// <summary>
        /// Makes the dialog a one-button dialog. The OK button is disabled with DisabledOpacity 0
        /// but stays in the bar, and the Cancel button takes the new title and callback, so closing
        /// goes through OnNegativeClicked.
        /// </summary>
        public void SetCloseBtn(String szTitle, EventHandler oCallback)
        {
            try
            {
                m_oPositiveBtn.DisabledOpacity = 0;
                m_oPositiveBtn.IsEnabled = false;

                m_oNegativeBtn.Text = szTitle;

                if (oCallback != null)
                {
                    OnNegativeBtnClicked += oCallback;
                }
            }
            catch (Exception e)
            {
                App.e("AppDlg.SetCloseBtn", e);
            }
        }

        /// <summary>
        /// With the title bar gone the content box is the top of the dialog, so its top corners get
        /// the radius instead. Its bottom flags are cleared so the button bar keeps the lower
        /// rounding.
        /// </summary>
        public void HideTitlebar()
        {
            try
            {
                m_oTitlebar.IsVisible = false;
                m_oContentBox.CornerRadius = 10;
                m_oContentBox.CornerRadiusLeftBottom = false;
                m_oContentBox.CornerRadiusRightBottom = false;
            }
            catch (Exception e)
            {
                App.e("AppDlg.HideTitlebar", e);
            }
        }

        /// <summary>
        /// Requires a completed Init. The overlay covers the whole page and is tinted black at 40%
        /// alpha.
        /// </summary>
        public void Show()
        {
            try
            {
                m_oPopup = new PopupLayout { Content = new RelativeLayout { BackgroundColor = Color.FromRgba(0,0,0,0.4) }};
                m_oView.Children.Add(m_oPopup,
                                     Constraint.Constant(0),
                                     Constraint.Constant(0),
                                     Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
                                     Constraint.RelativeToParent((oParent) => { return oParent.Height; }));

                // Centred horizontally and fixed 63 from the top: with a parent 360 wide and
                // content 310 wide, x is (360 - 310) / 2 = 25.
                m_oPopup.ShowPopup(m_oContent, 
                                   Constraint.RelativeToParent((oParent) => { return (oParent.Width - m_oContent.Width) / 2; }),
                                   Constraint.RelativeToParent((oParent) => { return 63; }));


                // The slide starts one page height above its final place and reaches 0 over 200 ms
                // in 16 ms steps. The finish callback pins TranslationY to 0, and returning false
                // stops it from repeating.
                Action<double> callback = input => m_oContent.TranslationY = input;
                var animation = new Animation(callback, -m_oView.Height, 0, null, null);
                animation.Commit(m_oPopup, "Slide", 16, 200, Easing.CubicInOut, (v, c) => m_oContent.TranslationY = 0, () => false);
            }
            catch(Exception e)
            {
                App.e("AppDlg.Show", e);
            }
        }

        /// <summary>
        /// Only for text dialogs: when the content box holds a caller's view instead of a Label,
        /// the cast throws and the error is only logged.
        /// </summary>
        public void SetDlgText(String szText)
        {
            try
            {
                ((Label)(m_oContentBox.Children[0])).Text = szText;
            }
            catch (Exception e)
            {
                App.e("AppDlg.SetDlgText", e);
            }
        }

        /// <summary>
        /// Does nothing when m_oPopup is null, so calls after the dialog has already closed are
        /// ignored.
        /// </summary>
        public void Hide()
        {
            try
            {
                if (m_oPopup != null)
                {
                    m_oPopup.DismissPopup();

                    m_oView.Children.Remove(m_oPopup);
                    m_oPopup = null;
                    // With m_oView cleared, a later Show on this instance fails until Init runs
                    // again.
                    m_oView = null;
                }
            }
            catch (Exception e)
            {
                App.e("AppDlg.Hide", e);
            }
        }
    }
}
