using System;

using Xamarin.Forms;

namespace PointManVS.ui
{
    /// <summary>
    /// Overlay that dialogs, toasts and pickers add over the whole page. Its Content is the
    /// backdrop; ShowPopup lays a view over the backdrop at the given constraints, which are
    /// taken relative to the overlay, and DismissPopup takes it away again and leaves the
    /// backdrop as the Content.
    /// </summary>
    public class PopupLayout : ContentView
    {
        protected View m_oBackdrop = null;
        protected RelativeLayout m_oLayout = null;

        public PopupLayout()
        {
        }

        /// <summary>
        /// A popup already shown is dismissed first, so only one is shown at a time. Without a
        /// width or height the view takes its own size.
        /// </summary>
        public void ShowPopup(View oPopupView, Constraint oX, Constraint oY, Constraint oWidth = null, Constraint oHeight = null)
        {
            try
            {
                DismissPopup();

                m_oBackdrop = Content;
                m_oLayout = new RelativeLayout();
                Content = m_oLayout;

                // The backdrop fills the overlay and lies under the popup, so taps beside the
                // popup still reach it.
                if (m_oBackdrop != null)
                {
                    m_oLayout.Children.Add(m_oBackdrop,
                                           Constraint.Constant(0),
                                           Constraint.Constant(0),
                                           Constraint.RelativeToParent((oParent) => { return oParent.Width; }),
                                           Constraint.RelativeToParent((oParent) => { return oParent.Height; }));
                }
                m_oLayout.Children.Add(oPopupView, oX, oY, oWidth, oHeight);
            }
            catch (Exception e)
            {
                App.e("PopupLayout.ShowPopup", e);
            }
        }

        /// <summary>
        /// Does nothing when no popup is shown.
        /// </summary>
        public void DismissPopup()
        {
            try
            {
                if (m_oLayout == null)
                    return;

                m_oLayout.Children.Clear();
                Content = m_oBackdrop;

                m_oLayout = null;
                m_oBackdrop = null;
            }
            catch (Exception e)
            {
                App.e("PopupLayout.DismissPopup", e);
            }
        }
    }
}
