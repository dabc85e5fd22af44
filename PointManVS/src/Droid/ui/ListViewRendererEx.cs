/*
 * Registers, through the assembly attribute, a custom Android renderer for every Xamarin.Forms
 * ListView. Once the base renderer has created the native list, it clears the list's view ID and
 * turns off instance-state saving, so Android neither saves nor restores that list's state.
 */
using Android.Content;
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.OS;
using Android.Graphics;
using Android.Content.PM;

[assembly: ExportRenderer(typeof(Xamarin.Forms.ListView), typeof(PointManVS.Droid.ui.ListViewRendererEx))]

namespace PointManVS.Droid.ui
{
    public class ListViewRendererEx : ListViewRenderer
    {
        public ListViewRendererEx(Context oContext)
            : base(oContext)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);

            if (Control != null) {
                Control.Id = -1;
                Control.SaveEnabled = false;
            }
        }
    }
}
