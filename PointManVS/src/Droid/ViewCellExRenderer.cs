using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using PointManVS.ui;

[assembly: ExportRenderer(typeof(PointManVS.ui.ViewCellEx), typeof(PointManVS.Droid.ViewCellExRenderer))]

namespace PointManVS.Droid
{
    /// <summary>
    /// Adds no behaviour beyond the base ViewCellRenderer.
    /// </summary>
    public class ViewCellExRenderer : ViewCellRenderer
    {
        public ViewCellExRenderer() { }
    }
}
