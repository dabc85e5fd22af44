/*
 * Dims the active page with a 55%-opaque black overlay tagged "ModalBg", added to the page's root
 * RelativeLayout, and removes it by finding that tag among the root's children. Both methods
 * assume the page Content is a RelativeLayout; failures are caught and logged through App.e.
 */
using System;
using PointManVS.utils;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace PointManVS.ui {
    public class ModalBg{
        public static void Show() {
            try {
                // Clears any existing overlay first, so repeated calls don't stack two overlays.
                Hide();
                BasePage oPage = App.get().getActivePage();
                RelativeLayout oLayout = oPage.Content as RelativeLayout;
                RelativeLayoutEx oBG = new RelativeLayoutEx() {
                    ID = "ModalBg",
                    BackgroundColor = Color.FromRgba(0, 0, 0, 0.55)
                };
                TapGestureRecognizer oModalGesture = new TapGestureRecognizer();
                oModalGesture.Tapped += (s, e) => {
                };
                oBG.GestureRecognizers.Add(oModalGesture);
                double dTop = oPage.GetStatusPadding();
                // The overlay sits at the layout's top-left corner, spans the parent's full width
                // and is a fixed 51 units tall.
                oLayout.Children.Add(oBG, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent((oParent) => {
                    return oParent.Width;
                }), Constraint.Constant(51));
            } catch (Exception ex) {
                App.e("ModalBg.Show", ex);
            }
        }

        public static void Hide() {
            try {
                RelativeLayout oLayout = App.get().getActivePage().Content as RelativeLayout;
                foreach (var item in oLayout.Children) {
                    if (item is RelativeLayoutEx) {
                        RelativeLayoutEx oBG = (RelativeLayoutEx)item;
                        if (oBG.ID == "ModalBg") {
                            oLayout.Children.Remove(oBG);
                            // Returning right after Remove ends the loop before the changed
                            // collection would be enumerated again. Any later overlay with the
                            // same tag stays in place.
                            return;
                        }
                    }
                }
            } catch (Exception ex) {
                App.e("ModalBg.Hide", ex);
            }
        }
    }
}
