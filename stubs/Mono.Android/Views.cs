// Stand-in for Mono.Android's view system: Android.Views (+ Autofill, InputMethods), Android.Widget
// and Android.Webkit. Views keep their properties, measure themselves (TextView with the host's
// fonts) and are laid out as Android lays them out: a window's decor view has the display's size,
// and a view added to it is measured and laid out on the main looper (FrameLayout, LinearLayout
// with weights). Views draw their backgrounds and children. A TextureView's surface becomes
// available once it is laid out in a window. A WebView renders no web content: it records its URL,
// evaluated scripts and JS interfaces, and tells its clients a page has finished as Android does,
// on the main looper; a PixelCopy of the window gives its blank (white) page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;

namespace Android.Views
{
    public enum ImportantForAutofill { Auto = 0, Yes = 1, No = 2 }
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = unchecked((int)0x80000000) }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Mask = 0xff }
    public enum SoftInput { AdjustResize = 0x10 }
    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }
    public enum Keycode { Tab = 61, Enter = 66 }
    public enum KeyEventActions { Down = 0, Up = 1 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions eAction, Keycode eCode) { Action = eAction; KeyCode = eCode; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        public LayoutInflater(Context oContext) { Context = oContext; }
        public Context Context { get; }
    }

    /// <summary>The display of this host: portrait, not rotated.</summary>
    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// The rotation is fixed here. On Android it follows how the device is turned.
        /// </summary>
        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
    }
    public interface IWindowManager { Display DefaultDisplay { get; } }
    internal class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Surface : Java.Lang.Object
    {
        public Surface(SurfaceTexture oTexture) { Texture = oTexture; }
        public SurfaceTexture Texture { get; }
        /// <summary>The image reader whose surface this is, or null.</summary>
        internal Android.Media.ImageReader Reader { get; set; }
    }

    public class MotionEvent : Java.Lang.Object
    {
        private readonly float m_dX, m_dY;
        public MotionEvent(MotionEventActions eAction, float x, float y) { Action = eAction; m_dX = x; m_dY = y; }
        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public float GetX() => m_dX;
        public float GetY() => m_dY;
    }

    public class View : Java.Lang.Object
    {
        public View(Context oContext) { Context = oContext; }
        public View(Context oContext, IAttributeSet oAttrs) : this(oContext) { }
        public View(Context oContext, IAttributeSet oAttrs, int nDefStyle) : this(oContext) { }

        public static class MeasureSpec
        {
            private const int MODE_MASK = unchecked((int)0xC0000000);
            public static int MakeMeasureSpec(int nSize, MeasureSpecMode eMode) => (nSize & ~MODE_MASK) | ((int)eMode & MODE_MASK);
            public static int GetSize(int nSpec) => nSpec & ~MODE_MASK;
            public static MeasureSpecMode GetMode(int nSpec) => (MeasureSpecMode)(nSpec & MODE_MASK);
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool bHandled, MotionEvent oEvent) { Handled = bHandled; Event = oEvent; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public Context Context { get; }
        public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.App.Application.Context.Resources;
        public int Id { get; set; } = -1;
        public bool SaveEnabled { get; set; } = true;
        public Drawable Background { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public ImportantForAutofill ImportantForAutofill { get; set; }
        public string[] AutofillHints { get; private set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public ViewGroup Parent { get; internal set; }
        public bool IsAttachedToWindow { get; private set; }
        public View RootView => Parent == null ? this : Parent.RootView;
        /// <summary>
        /// This gives a new main-looper handler even when the view is in no window. On Android, a
        /// view that is not attached gives null.
        /// </summary>
        public Handler Handler => new Handler(Looper.MainLooper);
        public bool DrawingCacheEnabled { get; set; }
        public Bitmap DrawingCache { get; private set; }

        public event EventHandler<TouchEventArgs> Touch;

        public void SetBackground(Drawable o) => Background = o;
        public void SetBackgroundColor(Color o) => Background = new ColorDrawable(o);
        public void SetPadding(int l, int t, int r, int b) { PaddingLeft = l; PaddingTop = t; PaddingRight = r; PaddingBottom = b; }
        public void SetAutofillHints(params string[] aHints) => AutofillHints = aHints;

        public void Measure(int nWidthSpec, int nHeightSpec) => OnMeasure(nWidthSpec, nHeightSpec);
        protected void SetMeasuredDimension(int nWidth, int nHeight) { MeasuredWidth = nWidth; MeasuredHeight = nHeight; }
        protected static int DefaultSize(int nContent, int nSpec)
        {
            switch (MeasureSpec.GetMode(nSpec))
            {
                case MeasureSpecMode.Exactly: return MeasureSpec.GetSize(nSpec);
                case MeasureSpecMode.AtMost: return Math.Min(nContent, MeasureSpec.GetSize(nSpec));
                default: return nContent;
            }
        }
        protected virtual void OnMeasure(int nWidthSpec, int nHeightSpec) => SetMeasuredDimension(DefaultSize(0, nWidthSpec), DefaultSize(0, nHeightSpec));
        /// <summary>Places the view (in its parent's coordinates) and lays out its content.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            bool bChanged = l != Left || t != Top || r - l != Width || b - t != Height;
            Left = l; Top = t; Width = r - l; Height = b - t;
            OnLayout(bChanged, l, t, r, b);
            OnLaidOut(bChanged);
        }
        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
        internal virtual void OnLaidOut(bool bChanged) { }
        /// <summary>Asks for a layout pass of the window the view is in (on the main looper).</summary>
        public void RequestLayout() => (RootView as Android.Widget.FrameLayout)?.Window?.PostLayout();
        /// <summary>Draws the background in the view's bounds, the content, then the children.</summary>
        public void Draw(Canvas oCanvas)
        {
            if (Background != null)
            {
                Background.SetBounds(0, 0, Width, Height);
                Background.Draw(oCanvas);
            }
            OnDraw(oCanvas);
            DispatchDraw(oCanvas);
        }
        protected virtual void OnDraw(Canvas oCanvas) { }
        internal virtual void DispatchDraw(Canvas oCanvas) { }
        /// <summary>
        /// Neither call does anything here. On Android they schedule a redraw of the view.
        /// </summary>
        public void Invalidate() { }
        public void PostInvalidate() { }
        protected virtual void OnAttachedToWindow() { }
        /// <summary>The view and its children are now in a window.</summary>
        internal virtual void Attach()
        {
            IsAttachedToWindow = true;
            OnAttachedToWindow();
        }
        internal virtual void Detach() => IsAttachedToWindow = false;
        public virtual bool OnTouchEvent(MotionEvent oEvent) => false;
        /// <summary>No key listener is set on this host's views: the event is not handled.</summary>
        public virtual bool DispatchKeyEvent(KeyEvent oEvent) => false;
        public T FindViewById<T>(int nId) where T : View => (T)FindViewTraversal(nId);
        internal virtual View FindViewTraversal(int nId) => Id == nId ? this : null;
        public void GetLocationInWindow(int[] aLocation)
        {
            int x = 0, y = 0;
            for (View o = this; o != null; o = o.Parent) { x += o.Left; y += o.Top; }
            aLocation[0] = x; aLocation[1] = y;
        }
        public void GetWindowVisibleDisplayFrame(Rect oRect)
        {
            View oRoot = RootView;
            oRect.Left = 0; oRect.Top = 0; oRect.Right = oRoot.Width; oRect.Bottom = oRoot.Height;
        }
        public void BuildDrawingCache(bool bAutoScale)
        {
            DrawingCache = Width > 0 && Height > 0 ? Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888) : null;
            if (DrawingCache != null) Draw(new Canvas(DrawingCache));
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context oContext) : base(oContext) { }
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int nWidth, int nHeight) { Width = nWidth; Height = nHeight; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        private readonly List<View> m_aChildren = new List<View>();
        public int ChildCount => m_aChildren.Count;
        public View GetChildAt(int n) => m_aChildren[n];
        /// <summary>Adds the child; in a window, it is attached and the window is laid out again.</summary>
        public void AddView(View oChild)
        {
            m_aChildren.Add(oChild);
            oChild.Parent = this;
            if (IsAttachedToWindow) oChild.Attach();
            RequestLayout();
        }
        public void AddView(View oChild, LayoutParams oParams) { oChild.LayoutParameters = oParams; AddView(oChild); }
        public void RemoveView(View oChild)
        {
            if (!m_aChildren.Remove(oChild)) return;
            oChild.Parent = null;
            oChild.Detach();
            RequestLayout();
        }
        internal override View FindViewTraversal(int nId) => Id == nId ? this : m_aChildren.Select(o => o.FindViewTraversal(nId)).FirstOrDefault(o => o != null);
        internal override void Attach()
        {
            base.Attach();
            foreach (View o in m_aChildren.ToList()) o.Attach();
        }
        internal override void Detach()
        {
            base.Detach();
            foreach (View o in m_aChildren.ToList()) o.Detach();
        }
        internal override void DispatchDraw(Canvas oCanvas)
        {
            foreach (View o in m_aChildren.ToList())
            {
                oCanvas.Save();
                oCanvas.Translate(o.Left, o.Top);
                oCanvas.ClipRect(0, 0, o.Width, o.Height);
                o.Draw(oCanvas);
                oCanvas.Restore();
            }
        }

        /// <summary>The child's measure spec for its layout size within the parent's spec, as Android's ViewGroup gives it.</summary>
        public static int GetChildMeasureSpec(int nSpec, int nPadding, int nChildDimension)
        {
            int nSize = Math.Max(0, MeasureSpec.GetSize(nSpec) - nPadding);
            MeasureSpecMode eMode = MeasureSpec.GetMode(nSpec);
            if (nChildDimension >= 0) return MeasureSpec.MakeMeasureSpec(nChildDimension, MeasureSpecMode.Exactly);
            if (eMode == MeasureSpecMode.Unspecified) return MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            return MeasureSpec.MakeMeasureSpec(nSize, nChildDimension == LayoutParams.MatchParent && eMode == MeasureSpecMode.Exactly ? MeasureSpecMode.Exactly : MeasureSpecMode.AtMost);
        }
    }

    internal class ColorDrawable : Drawable
    {
        public ColorDrawable(Color oColor) { Color = oColor; }
        public Color Color { get; }
        public override void Draw(Canvas oCanvas) => oCanvas.DrawRect(Bounds, new Paint { Color = Color });
    }

    /// <summary>The activity's window: its decor view has the display's size and is laid out again, on the main looper, when its views change.</summary>
    public class Window : Java.Lang.Object
    {
        private int m_nLayoutPosted;
        public Window(Context oContext)
        {
            var oDecor = new Android.Widget.FrameLayout(oContext) { Window = this };
            DecorView = oDecor;
            oDecor.Attach();
            LayoutDecor();
        }
        public View DecorView { get; }
        internal void PostLayout()
        {
            if (System.Threading.Interlocked.Exchange(ref m_nLayoutPosted, 1) == 0) Looper.MainLooper.Post(LayoutDecor);
        }
        private void LayoutDecor()
        {
            m_nLayoutPosted = 0;
            DisplayMetrics oMetrics = DecorView.Resources.DisplayMetrics;
            DecorView.Measure(View.MeasureSpec.MakeMeasureSpec(oMetrics.WidthPixels, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(oMetrics.HeightPixels, MeasureSpecMode.Exactly));
            DecorView.Layout(0, 0, oMetrics.WidthPixels, oMetrics.HeightPixels);
        }
        public Drawable BackgroundDrawable { get; private set; }
        public SoftInput SoftInputMode { get; private set; }
        public void SetBackgroundDrawable(Drawable o) => BackgroundDrawable = o;
        public void SetSoftInputMode(SoftInput e) => SoftInputMode = e;
    }

    public static class PixelCopy
    {
        public const int Success = 0;
        public const int ErrorSourceNoData = 3;
        public interface IOnPixelCopyFinishedListener { void OnPixelCopyFinished(int copyResult); }
        /// <summary>
        /// Copies the window's pixels of the rectangle into the bitmap, then tells the listener on the
        /// handler. Web views cover the window and no web content is rendered: the copy is their blank page, white.
        /// </summary>
        public static void Request(Window oSource, Rect oSrcRect, Bitmap oDest, IOnPixelCopyFinishedListener oListener, Handler oHandler)
        {
            // The source window and rectangle are ignored, and the result is always Success. On
            // Android the window's real pixels are copied, and the copy can report an error.
            oDest.EraseColor(Color.White);
            oHandler.Post(() => oListener.OnPixelCopyFinished(Success));
        }
    }

    public class TextureView : View
    {
        public TextureView(Context oContext) : base(oContext) { }
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }
        public ISurfaceTextureListener SurfaceTextureListener { get; set; }
        public bool IsAvailable => SurfaceTexture != null;
        public SurfaceTexture SurfaceTexture { get; private set; }
        public Matrix Transform { get; private set; }
        public void SetTransform(Matrix o) => Transform = o;
        /// <summary>
        /// Laid out in a window with a size, the view gets its surface, and the listener is told on
        /// the main looper (available, then size changed on a new size), as Android does when it draws the view.
        /// </summary>
        internal override void OnLaidOut(bool bChanged)
        {
            if (!IsAttachedToWindow || Width <= 0 || Height <= 0 || (SurfaceTexture != null && !bChanged)) return;
            int nWidth = Width, nHeight = Height;
            bool bNew = SurfaceTexture == null;
            SurfaceTexture oTexture = SurfaceTexture ?? (SurfaceTexture = new SurfaceTexture());
            if (bNew) oTexture.SetDefaultBufferSize(nWidth, nHeight);
            Looper.MainLooper.Post(() =>
            {
                if (bNew) SurfaceTextureListener?.OnSurfaceTextureAvailable(oTexture, nWidth, nHeight);
                else SurfaceTextureListener?.OnSurfaceTextureSizeChanged(oTexture, nWidth, nHeight);
            });
        }
        internal override void Detach()
        {
            base.Detach();
            SurfaceTexture oTexture = SurfaceTexture;
            SurfaceTexture = null;
            if (oTexture != null) SurfaceTextureListener?.OnSurfaceTextureDestroyed(oTexture);
        }
    }
}

namespace Android.Views.Autofill
{
    public class AutofillManager : Java.Lang.Object
    {
        public int Commits { get; private set; }
        public void Commit() => Commits++;
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }
    [Flags] public enum ImeFlags { ActionDone = 6, NavigateNext = 0x8000000, NoEnterAction = 0x40000000, NoExtractUi = 0x10000000 }

    public interface IInputConnection { }

    public class BaseInputConnection : Java.Lang.Object, IInputConnection
    {
        public BaseInputConnection(View oTargetView, bool bFullEditor) { TargetView = oTargetView; }
        public View TargetView { get; }
        public virtual bool PerformEditorAction(ImeAction eAction) => SendKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.Enter)) && SendKeyEvent(new KeyEvent(KeyEventActions.Up, Keycode.Enter));
        /// <summary>Sends the key to the target view.</summary>
        public virtual bool SendKeyEvent(KeyEvent oEvent) { TargetView.DispatchKeyEvent(oEvent); return true; }
    }

    public class EditorInfo : Java.Lang.Object
    {
        public string ActionLabel { get; set; }
        public ImeFlags ImeOptions { get; set; }
        public Android.Text.InputTypes InputType { get; set; }
        public string PackageName { get; set; }
    }
}

namespace Android.Widget
{
    using Android.Views;

    /// <summary>Children stacked at its top left, each at its layout size (by default the frame's).</summary>
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context oContext) : base(oContext) { }
        /// <summary>The window whose decor view this is, or null.</summary>
        internal Window Window { get; set; }
        /// <summary>As big as its biggest child.</summary>
        protected override void OnMeasure(int nWidthSpec, int nHeightSpec)
        {
            int nWidth = 0, nHeight = 0;
            for (int i = 0; i < ChildCount; i++)
            {
                View oChild = GetChildAt(i);
                ViewGroup.LayoutParams oParams = oChild.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                oChild.Measure(GetChildMeasureSpec(nWidthSpec, PaddingLeft + PaddingRight, oParams.Width), GetChildMeasureSpec(nHeightSpec, PaddingTop + PaddingBottom, oParams.Height));
                nWidth = Math.Max(nWidth, oChild.MeasuredWidth);
                nHeight = Math.Max(nHeight, oChild.MeasuredHeight);
            }
            SetMeasuredDimension(DefaultSize(nWidth + PaddingLeft + PaddingRight, nWidthSpec), DefaultSize(nHeight + PaddingTop + PaddingBottom, nHeightSpec));
        }
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            for (int i = 0; i < ChildCount; i++)
            {
                View oChild = GetChildAt(i);
                oChild.Layout(PaddingLeft, PaddingTop, PaddingLeft + oChild.MeasuredWidth, PaddingTop + oChild.MeasuredHeight);
            }
        }
    }

    /// <summary>Children in a row or a column, each at its layout size; the space left is shared by weight.</summary>
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context oContext) : base(oContext) { }
        public LinearLayout(Context oContext, IAttributeSet oAttrs) : base(oContext) { }
        public LinearLayout(Context oContext, IAttributeSet oAttrs, int nDefStyle) : base(oContext) { }
        public Orientation Orientation { get; set; }
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int nWidth, int nHeight) : base(nWidth, nHeight) { }
            public LayoutParams(int nWidth, int nHeight, float dWeight) : base(nWidth, nHeight) { Weight = dWeight; }
            public float Weight { get; set; }
        }

        protected override void OnMeasure(int nWidthSpec, int nHeightSpec)
        {
            bool bVertical = Orientation == Orientation.Vertical;
            int nMainSpec = bVertical ? nHeightSpec : nWidthSpec, nCrossSpec = bVertical ? nWidthSpec : nHeightSpec;
            int nMainPadding = bVertical ? PaddingTop + PaddingBottom : PaddingLeft + PaddingRight, nCrossPadding = bVertical ? PaddingLeft + PaddingRight : PaddingTop + PaddingBottom;
            int nTotal = 0, nCross = 0;
            float dWeights = 0;
            var aChildren = Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();
            (int, int, float) Params(View o)
            {
                ViewGroup.LayoutParams p = o.LayoutParameters ?? new ViewGroup.LayoutParams(bVertical ? ViewGroup.LayoutParams.MatchParent : ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                return (bVertical ? p.Height : p.Width, bVertical ? p.Width : p.Height, (p as LayoutParams)?.Weight ?? 0);
            }
            void MeasureChild(View o, int nMain, int nCrossSize)
            {
                if (bVertical) o.Measure(nCrossSize, nMain); else o.Measure(nMain, nCrossSize);
            }
            foreach (View o in aChildren)
            {
                (int nMain, int nCrossDim, float dWeight) = Params(o);
                dWeights += dWeight;
                if (dWeight > 0 && nMain == 0) continue;
                MeasureChild(o, GetChildMeasureSpec(nMainSpec, nMainPadding + nTotal, nMain), GetChildMeasureSpec(nCrossSpec, nCrossPadding, nCrossDim));
                nTotal += bVertical ? o.MeasuredHeight : o.MeasuredWidth;
            }
            int nSpace = MeasureSpec.GetSize(nMainSpec) - nMainPadding - nTotal;
            if (dWeights > 0 && MeasureSpec.GetMode(nMainSpec) != MeasureSpecMode.Unspecified)
            {
                foreach (View o in aChildren)
                {
                    (int nMain, int nCrossDim, float dWeight) = Params(o);
                    if (dWeight <= 0) continue;
                    int nShare = (int)(Math.Max(0, nSpace) * dWeight / dWeights);
                    int nSize = (nMain == 0 ? 0 : bVertical ? o.MeasuredHeight : o.MeasuredWidth) + nShare;
                    MeasureChild(o, MeasureSpec.MakeMeasureSpec(nSize, MeasureSpecMode.Exactly), GetChildMeasureSpec(nCrossSpec, nCrossPadding, nCrossDim));
                    nTotal += nShare;
                }
            }
            foreach (View o in aChildren) nCross = Math.Max(nCross, bVertical ? o.MeasuredWidth : o.MeasuredHeight);
            int nMainSize = DefaultSize(nTotal + nMainPadding, nMainSpec), nCrossSize = DefaultSize(nCross + nCrossPadding, nCrossSpec);
            if (bVertical) SetMeasuredDimension(nCrossSize, nMainSize); else SetMeasuredDimension(nMainSize, nCrossSize);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            int x = PaddingLeft, y = PaddingTop;
            for (int i = 0; i < ChildCount; i++)
            {
                View oChild = GetChildAt(i);
                oChild.Layout(x, y, x + oChild.MeasuredWidth, y + oChild.MeasuredHeight);
                if (Orientation == Orientation.Vertical) y += oChild.MeasuredHeight; else x += oChild.MeasuredWidth;
            }
        }
    }

    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class TextView : View
    {
        public enum BufferType { Normal }
        /// <summary>Text of Android's default size, 14sp.</summary>
        public TextView(Context oContext) : base(oContext) { TextSize = 14 * Resources.DisplayMetrics.Density; }
        public string Text { get; set; } = "";
        public Typeface Typeface { get; set; }
        public float TextSize { get; private set; }
        public bool AllCaps { get; private set; }
        public Android.Content.Res.ColorStateList TextColors { get; private set; }
        public void SetText(string sz, BufferType eType) => Text = sz ?? "";
        /// <summary>
        /// The unit is ignored, so the size is stored as given. On Android it is converted by the
        /// unit, so 14 in sp becomes 14 times the display's scaled density.
        /// </summary>
        public void SetTextSize(ComplexUnitType eUnit, float dSize) => TextSize = dSize;
        public void SetAllCaps(bool b) => AllCaps = b;
        public void SetTextColor(Color o) => TextColors = new Android.Content.Res.ColorStateList(new[] { new int[0] }, new int[] { o });
        public void SetTextColor(Android.Content.Res.ColorStateList o) => TextColors = o;
        /// <summary>The text in its typeface and size, wrapped at the width the spec allows.</summary>
        protected override void OnMeasure(int nWidthSpec, int nHeightSpec)
        {
            Android.Text.TextPaint oPaint = new Android.Text.TextPaint { TextSize = TextSize, Typeface = Typeface };
            int nLongest = (int)Math.Ceiling(Text.Split('\n').Max(sz => oPaint.MeasureText(sz)));
            int nWidth = DefaultSize(nLongest + PaddingLeft + PaddingRight, nWidthSpec);
            var oLayout = new Android.Text.StaticLayout(Text, oPaint, Math.Max(1, nWidth - PaddingLeft - PaddingRight), Android.Text.Layout.Alignment.AlignNormal, 1, 0, true);
            SetMeasuredDimension(nWidth, DefaultSize(oLayout.Height + PaddingTop + PaddingBottom, nHeightSpec));
        }
    }

    public class EditText : TextView { public EditText(Context oContext) : base(oContext) { } }
    public class Button : TextView
    {
        public Button(Context oContext) : base(oContext) { }
        public event EventHandler Click;
        /// <summary>A tap: the click listeners are told.</summary>
        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }
    }
    public class ImageView : View { public ImageView(Context oContext) : base(oContext) { } }
    public class ListView : ViewGroup { public ListView(Context oContext) : base(oContext) { } }
}

namespace Android.Webkit
{
    using Android.Views;
    using Android.Views.InputMethods;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public enum ClientError { Unknown = -1 }

    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object value); }

    public class ConsoleMessage : Java.Lang.Object
    {
        private readonly string m_szMessage, m_szSourceId;
        private readonly int m_nLine;
        public ConsoleMessage(string szMessage, string szSourceId, int nLine) { m_szMessage = szMessage; m_szSourceId = szSourceId; m_nLine = nLine; }
        public string Message() => m_szMessage;
        public string SourceId() => m_szSourceId;
        public int LineNumber() => m_nLine;
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool SupportZoom { get; private set; } = true;
        public void SetSupportZoom(bool b) => SupportZoom = b;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual bool OnConsoleMessage(ConsoleMessage consoleMessage) => false;
    }

    /// <summary>A web view with no browser engine: it records what is loaded, evaluated and bound.</summary>
    public class WebView : ViewGroup
    {
        private readonly Dictionary<string, Java.Lang.Object> m_aInterfaces = new Dictionary<string, Java.Lang.Object>();
        private readonly List<string> m_aScripts = new List<string>();
        private WebViewClient m_oClient = new WebViewClient();
        private WebChromeClient m_oChrome = new WebChromeClient();

        public WebView(Context oContext) : base(oContext) { }
        public WebView(Context oContext, IAttributeSet oAttrs) : base(oContext) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Data { get; private set; }
        public bool IsDestroyed { get; private set; }
        public IReadOnlyList<string> Scripts { get { lock (m_aScripts) return m_aScripts.ToList(); } }
        public IReadOnlyDictionary<string, Java.Lang.Object> JavascriptInterfaces { get { lock (m_aInterfaces) return new Dictionary<string, Java.Lang.Object>(m_aInterfaces); } }

        public void SetWebViewClient(WebViewClient o) => m_oClient = o;
        public void SetWebChromeClient(WebChromeClient o) => m_oChrome = o;
        public void AddJavascriptInterface(Java.Lang.Object oObject, string szName) { lock (m_aInterfaces) m_aInterfaces[szName] = oObject; }
        public void RemoveJavascriptInterface(string szName) { lock (m_aInterfaces) m_aInterfaces.Remove(szName); }

        public void LoadUrl(string szUrl)
        {
            if (m_oClient.ShouldOverrideUrlLoading(this, szUrl)) return;
            Url = szUrl;
            Looper.MainLooper.Post(() => { m_oChrome.OnProgressChanged(this, 100); m_oClient.OnPageFinished(this, szUrl); });
        }
        public void LoadDataWithBaseURL(string szBaseUrl, string szData, string szMimeType, string szEncoding, string szHistoryUrl)
        {
            Data = szData;
            Url = "data:" + szMimeType;
            Looper.MainLooper.Post(() => { m_oChrome.OnProgressChanged(this, 100); m_oClient.OnPageFinished(this, Url); });
        }
        /// <summary>
        /// The script is only recorded, and the callback is never called. On Android the script
        /// runs and the callback gets its result on the main thread.
        /// </summary>
        public void EvaluateJavascript(string szScript, IValueCallback oResultCallback) { lock (m_aScripts) m_aScripts.Add(szScript); }
        /// <summary>
        /// Both calls do nothing here. On Android they clear the view's cache and its back/forward
        /// history.
        /// </summary>
        public void ClearCache(bool bIncludeDiskFiles) { }
        public void ClearHistory() { }
        public void Destroy() => IsDestroyed = true;

        /// <summary>Calls the [Export]ed method of a bound JS interface, as the page's script would.</summary>
        public object InvokeJavascriptInterface(string szName, string szMethod, params object[] aArgs)
        {
            Java.Lang.Object oBridge;
            lock (m_aInterfaces) oBridge = m_aInterfaces[szName];
            MethodInfo oMethod = oBridge.GetType().GetMethods().First(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null
                && (m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name ?? m.Name) == szMethod);
            return oMethod.Invoke(oBridge, aArgs);
        }

        public virtual IInputConnection OnCreateInputConnection(EditorInfo oAttrs) => new BaseInputConnection(this, false);
    }

    /// <summary>File extensions and MIME types (the common ones).</summary>
    public class MimeTypeMap : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> g_aTypes = new Dictionary<string, string>
        {
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif", ["pdf"] = "application/pdf",
            ["txt"] = "text/plain", ["csv"] = "text/csv", ["htm"] = "text/html", ["html"] = "text/html", ["xml"] = "text/xml",
            ["kml"] = "application/vnd.google-earth.kml+xml", ["kmz"] = "application/vnd.google-earth.kmz", ["zip"] = "application/zip",
            ["json"] = "application/json", ["mp4"] = "video/mp4", ["mp3"] = "audio/mpeg"
        };
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        public static string GetFileExtensionFromUrl(string szUrl)
        {
            string sz = (szUrl ?? "").Split('#', '?')[0];
            sz = sz.Substring(sz.LastIndexOf('/') + 1);
            int n = sz.LastIndexOf('.');
            return n < 0 ? "" : sz.Substring(n + 1);
        }
        public string GetMimeTypeFromExtension(string szExtension) => g_aTypes.TryGetValue((szExtension ?? "").ToLowerInvariant(), out string sz) ? sz : null;
    }
}
