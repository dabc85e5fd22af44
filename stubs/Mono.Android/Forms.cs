// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android: Forms.Init,
// FormsApplicationActivity, the renderer base classes, ExportRenderer, PlatformEffect, ToAndroid)
// and for the few Xamarin.Essentials types the app uses. Forms.Init sets Device.PlatformServices to
// services whose BeginInvokeOnMainThread and timers run on the main looper (the UI thread),
// registers the system resources and the [assembly: ExportRenderer] and [assembly: Dependency]
// attributes of the loaded assemblies. LoadApplication sets Application.Current and shows its
// MainPage: the registered renderer of each element of the page is created and given its element
// (OnElementChanged), as Android does; the page is laid out at the display's size (in dp) and each
// renderer's view at its element's bounds (in px, window coordinates), again whenever they change.
// The platform's own renderers (Button, Label, Image, Picker, ListView) are registered by this
// assembly, as Xamarin.Forms' Android assembly does. Device.OpenUri and Launcher.OpenAsync start a
// VIEW intent, as on Android (recorded in Android.Content.Intent.StartedIntents).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Button), typeof(ButtonRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Label), typeof(LabelRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Image), typeof(ImageRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Picker), typeof(PickerRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ListView), typeof(ListViewRenderer))]

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { ElementType = handler; RendererType = target; }
        public Type ElementType { get; }
        public Type RendererType { get; }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static Context Context { get; private set; }

        public static void Init(Context oActivity, Bundle oBundle)
        {
            Context = oActivity;
            Device.PlatformServices = new AndroidPlatformServices();
            // The idiom is always Phone in this stub, whereas Xamarin.Forms' Android platform
            // chooses Tablet when the smallest screen width is 600 dp or more.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            // The platform's own renderers first, so that the app's registrations replace them.
            foreach (Assembly oAssembly in AppDomain.CurrentDomain.GetAssemblies().Where(o => !o.IsDynamic).OrderBy(o => o == typeof(Forms).Assembly ? 0 : 1))
            {
                foreach (ExportRendererAttribute o in oAssembly.GetCustomAttributes<ExportRendererAttribute>())
                {
                    Registrar.Registered.Register(o.ElementType, o.RendererType);
                }
                foreach (CustomAttributeData o in oAssembly.CustomAttributes.Where(o => o.AttributeType == typeof(DependencyAttribute)))
                {
                    typeof(DependencyService).GetMethods().First(m => m.Name == nameof(DependencyService.Register) && m.GetGenericArguments().Length == 1)
                        .MakeGenericMethod((Type)o.ConstructorArguments[0].Value).Invoke(null, null);
                }
            }
            IsInitialized = true;
        }
    }

    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Device services of the Android host: the main looper is the UI thread.</summary>
    internal class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient g_oHttp = new HttpClient();
        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;
        /// <summary>
        /// The theme is always Light in this stub, whereas Xamarin.Forms' Android platform reads
        /// the night mode of the current configuration and can report Dark.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action oAction) => Looper.MainLooper.Post(oAction);
        public Ticker CreateTicker() => new LooperTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(o => !o.IsDynamic).ToArray();
        public string GetHash(string sz) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sz))).ToLowerInvariant();
        string IPlatformServices.GetMD5Hash(string sz) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sz))).ToLowerInvariant();
        /// <summary>Xamarin.Forms' Android sizes in dp.</summary>
        public double GetNamedSize(NamedSize eSize, Type oTargetElementType, bool bUseOldSizes)
        {
            switch (eSize)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }
        public Color GetNamedColor(string szName) => Color.Default;
        public async Task<Stream> GetStreamAsync(Uri oUri, CancellationToken oCancel)
        {
            HttpResponseMessage oResponse = await g_oHttp.GetAsync(oUri, oCancel).ConfigureAwait(false);
            return oResponse.IsSuccessStatusCode ? await oResponse.Content.ReadAsStreamAsync(oCancel).ConfigureAwait(false) : null;
        }
        /// <summary>
        /// This stub always throws, whereas Xamarin.Forms' Android platform returns a store backed
        /// by the application's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on this host.");
        /// <summary>Views the URI in the app that takes it (the browser), as Xamarin.Forms' Android platform does.</summary>
        public void OpenUriAction(Uri oUri)
        {
            Forms.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(oUri.ToString())).SetFlags(ActivityFlags.NewTask));
        }
        public void StartTimer(TimeSpan oInterval, Func<bool> oCallback)
        {
            Timer oTimer = null;
            oTimer = new Timer(_ => Looper.MainLooper.Post(() =>
            {
                if (!oCallback()) oTimer.Dispose();
                else oTimer.Change(oInterval, Timeout.InfiniteTimeSpan);
            }));
            oTimer.Change(oInterval, Timeout.InfiniteTimeSpan);
        }
        /// <summary>The measured size of the element's native view, in dp; zero without a renderer.</summary>
        public SizeRequest GetNativeSize(VisualElement oView, double dWidthConstraint, double dHeightConstraint)
        {
            if (!Platform.Android.Platform.Renderers.TryGetValue(oView, out IVisualElementRenderer oRenderer) || oRenderer.View == null) return new SizeRequest(Size.Zero);
            float dDensity = oRenderer.View.Resources.DisplayMetrics.Density;
            int Spec(double d) => double.IsInfinity(d) ? Android.Views.View.MeasureSpec.MakeMeasureSpec(0, Android.Views.MeasureSpecMode.Unspecified)
                : Android.Views.View.MeasureSpec.MakeMeasureSpec((int)(d * dDensity), Android.Views.MeasureSpecMode.AtMost);
            oRenderer.View.Measure(Spec(dWidthConstraint), Spec(dHeightConstraint));
            return new SizeRequest(new Size(oRenderer.View.MeasuredWidth / dDensity, oRenderer.View.MeasuredHeight / dDensity));
        }
        public void QuitApplication() { }
    }

    /// <summary>The animation ticker: signals every 16 ms on the main looper while enabled.</summary>
    internal class LooperTicker : Ticker
    {
        private Timer m_oTimer;
        protected override void EnableTimer() => m_oTimer = new Timer(_ => Looper.MainLooper.Post(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() { m_oTimer?.Dispose(); m_oTimer = null; }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using AView = global::Android.Views.View;

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self) =>
            new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
    }

    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Widget.FrameLayout, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }
        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public AView View => this;
        public global::Android.Views.ViewGroup ViewGroup => this;
        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        public void SetElement(VisualElement element)
        {
            TElement oOld = Element;
            if (oOld != null) oOld.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            if (Element != null) Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oOld, Element));
        }
        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) => ElementChanged?.Invoke(this, e);
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }
        [Obsolete("Use ViewRenderer(Context) instead.")]
        protected ViewRenderer() : base(Xamarin.Forms.Forms.Context) { }
        public TNativeView Control { get; private set; }
        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null) RemoveView(Control);
            Control = control;
            if (control != null) AddView(control);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && Control != null) { RemoveView(Control); Control.Dispose(); Control = null; }
            base.Dispose(disposing);
        }
        /// <summary>The native control fills the renderer.</summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            if (Control == null) return;
            Control.Measure(MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly));
            Control.Layout(0, 0, r - l, b - t);
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (e.NewElement != null && Control == null) SetNativeControl(new global::Android.Widget.Button(Context));
            // The text is copied only when an element is assigned, because
            // OnElementPropertyChanged is not overridden. Unlike Xamarin.Forms' ButtonRenderer, a
            // later change to Button.Text never reaches the native button.
            if (e.NewElement != null) Control.Text = e.NewElement.Text ?? "";
            base.OnElementChanged(e);
        }
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (e.NewElement != null && Control == null) SetNativeControl(new global::Android.Widget.TextView(Context));
            // Text and font size are copied only when an element is assigned. Unlike
            // Xamarin.Forms' LabelRenderer, later changes to the Label are not applied to the
            // TextView.
            if (e.NewElement != null) { Control.Text = e.NewElement.Text ?? ""; Control.SetTextSize(global::Android.Util.ComplexUnitType.Px, (float)(e.NewElement.FontSize * Resources.DisplayMetrics.Density)); }
            base.OnElementChanged(e);
        }
    }

    public class ImageRenderer : ViewRenderer<Image, global::Android.Widget.ImageView>
    {
        public ImageRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            if (e.NewElement != null && Control == null) SetNativeControl(new global::Android.Widget.ImageView(Context));
            base.OnElementChanged(e);
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, global::Android.Widget.EditText>
    {
        public PickerRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            if (e.NewElement != null && Control == null) SetNativeControl(new global::Android.Widget.EditText(Context));
            if (e.NewElement != null) Control.Text = e.NewElement.SelectedItem?.ToString() ?? e.NewElement.Title ?? "";
            base.OnElementChanged(e);
        }
    }

    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
    {
        public ListViewRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            if (e.NewElement != null && Control == null) SetNativeControl(new global::Android.Widget.ListView(Context));
            base.OnElementChanged(e);
        }
    }

    public class CellRenderer : IRegisterable { }
    public class ViewCellRenderer : CellRenderer { }

    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, AView> { }

    /// <summary>Shows pages: creates the registered renderer of each element of the page shown, and lays them out.</summary>
    public static class Platform
    {
        internal static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        private static readonly ConditionalWeakTable<VisualElement, object> g_aTracked = new ConditionalWeakTable<VisualElement, object>();
        private static Page g_oShown;
        private static int g_nLayoutPosted;

        /// <summary>Shows the page: renders it and lays it out on the main looper.</summary>
        internal static void Show(Page oPage, Context oContext)
        {
            Render(oPage, oContext);
            g_oShown = oPage;
            RequestLayout();
        }

        private static void RequestLayout()
        {
            if (Interlocked.Exchange(ref g_nLayoutPosted, 1) == 0) Looper.MainLooper.Post(LayoutShown);
        }

        /// <summary>
        /// Lays the shown page out at the display's size in dp (Forms' Width and Height), then each
        /// rendered element's view at the element's bounds in px, in window coordinates.
        /// </summary>
        private static void LayoutShown()
        {
            g_nLayoutPosted = 0;
            Page oPage = g_oShown;
            if (oPage == null) return;
            try
            {
                global::Android.Util.DisplayMetrics oMetrics = global::Android.App.Application.Context.Resources.DisplayMetrics;
                Rectangle oBounds = new Rectangle(0, 0, oMetrics.WidthPixels / oMetrics.Density, oMetrics.HeightPixels / oMetrics.Density);
                if (oPage.Bounds != oBounds) oPage.Layout(oBounds);
                LayoutViews(oPage, 0, 0, oMetrics.Density);
            }
            catch (Exception oEx)
            {
                global::Android.Util.Log.Error("Platform", "Layout of " + oPage.GetType().Name + ": " + oEx);
            }
        }

        private static void LayoutViews(Element oElement, double x, double y, float dDensity)
        {
            if (oElement is VisualElement oVisual && !(oElement is Page))
            {
                x += oVisual.X;
                y += oVisual.Y;
                AView oView = GetRenderer(oVisual)?.View;
                if (oView != null && oVisual.Width >= 0 && oVisual.Height >= 0)
                {
                    int l = (int)Math.Round(x * dDensity), t = (int)Math.Round(y * dDensity);
                    int r = (int)Math.Round((x + oVisual.Width) * dDensity), b = (int)Math.Round((y + oVisual.Height) * dDensity);
                    oView.Measure(AView.MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly), AView.MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly));
                    oView.Layout(l, t, r, b);
                }
            }
            foreach (Element oChild in ((IElementController)oElement).LogicalChildren.ToList()) LayoutViews(oChild, x, y, dDensity);
        }

        public static IVisualElementRenderer GetRenderer(VisualElement oElement) => Renderers.TryGetValue(oElement, out IVisualElementRenderer o) ? o : null;

        /// <summary>Renders the element and its logical descendants; elements already rendered keep theirs.</summary>
        public static void Render(Element oElement, Context oContext)
        {
            if (oElement is VisualElement oTrack && !g_aTracked.TryGetValue(oTrack, out _))
            {
                g_aTracked.Add(oTrack, null);
                oTrack.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(VisualElement.X) || e.PropertyName == nameof(VisualElement.Y) || e.PropertyName == nameof(VisualElement.Width) || e.PropertyName == nameof(VisualElement.Height)) RequestLayout();
                };
            }
            if (oElement is VisualElement oVisual && GetRenderer(oVisual) == null)
            {
                oVisual.IsPlatformEnabled = true;
                Type oType = Registrar.Registered.GetHandlerTypeForObject(oVisual);
                if (oType != null && typeof(IVisualElementRenderer).IsAssignableFrom(oType))
                {
                    ConstructorInfo oCtor = oType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(Context) });
                    var oRenderer = (IVisualElementRenderer)(oCtor != null ? oCtor.Invoke(new object[] { oContext }) : Activator.CreateInstance(oType, true));
                    Renderers.Add(oVisual, oRenderer);
                    oRenderer.SetElement(oVisual);
                }
            }
            foreach (Element oChild in ((IElementController)oElement).LogicalChildren.ToList()) Render(oChild, oContext);
        }
    }

    public class FormsApplicationActivity : global::Android.App.Activity
    {
        private Application m_oApplication;
        private bool m_bStarted;

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        protected void LoadApplication(Application application)
        {
            m_oApplication = application ?? throw new ArgumentNullException(nameof(application));
            Application.Current = application;
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) ShowMainPage(); };
            ShowMainPage();
        }

        private void ShowMainPage()
        {
            Page oPage = m_oApplication?.MainPage;
            if (oPage == null) return;
            Platform.Show(oPage, this);
            oPage.DescendantAdded -= OnDescendantAdded;
            oPage.DescendantAdded += OnDescendantAdded;
        }
        private void OnDescendantAdded(object sender, ElementEventArgs e) => Platform.Render(e.Element, this);

        protected override void OnStart()
        {
            base.OnStart();
            if (!m_bStarted) { m_bStarted = true; m_oApplication?.SendStart(); }
        }
        protected override void OnRestart() { base.OnRestart(); m_oApplication?.SendResume(); }
        protected override void OnResume() => base.OnResume();
        protected override void OnStop() { base.OnStop(); m_oApplication?.SendSleep(); }
        public override void OnBackPressed()
        {
            if (m_oApplication?.MainPage?.SendBackButtonPressed() ?? false) return;
            base.OnBackPressed();
        }
        protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent data) => base.OnActivityResult(requestCode, resultCode, data);
    }
}

namespace Xamarin.Essentials
{
    public enum SensorSpeed { Default = 0, UI = 1, Game = 2, Fastest = 3 }
    public enum DisplayOrientation { Unknown = 0, Portrait = 1, Landscape = 2 }

    public static class DeviceInfo
    {
        public static string VersionString => Android.OS.Build.VERSION.Release;
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double dWidth, double dHeight, double dDensity, DisplayOrientation eOrientation) { Width = dWidth; Height = dHeight; Density = dDensity; Orientation = eOrientation; }
        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>The display of this host, from the application's display metrics (pixels).</summary>
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                Android.Util.DisplayMetrics o = Android.App.Application.Context.Resources.DisplayMetrics;
                return new DisplayInfo(o.WidthPixels, o.HeightPixels, o.Density, o.HeightPixels >= o.WidthPixels ? DisplayOrientation.Portrait : DisplayOrientation.Landscape);
            }
        }
    }

    public static class Launcher
    {
        /// <summary>Views the URI in the app that takes it (the browser), as Xamarin.Essentials does on Android.</summary>
        public static Task<bool> OpenAsync(Uri oUri)
        {
            Intent oIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(oUri.OriginalString)).SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(oIntent);
            return Task.FromResult(true);
        }
    }

    public readonly struct CompassData
    {
        public CompassData(double dHeadingMagneticNorth) { HeadingMagneticNorth = dHeadingMagneticNorth; }
        public double HeadingMagneticNorth { get; }
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData oReading) { Reading = oReading; }
        public CompassData Reading { get; }
    }

    /// <summary>The compass: readings come only when fed (this host has no magnetometer).</summary>
    public static class Compass
    {
        public static bool IsMonitoring { get; private set; }
        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;
        /// <summary>
        /// Here the speed is ignored and a second Start is allowed. Xamarin.Essentials instead
        /// throws InvalidOperationException when the compass is already monitoring.
        /// </summary>
        public static void Start(SensorSpeed eSpeed) => IsMonitoring = true;
        public static void Stop() => IsMonitoring = false;
        public static void Feed(double dHeadingMagneticNorth)
        {
            if (IsMonitoring) ReadingChanged?.Invoke(null, new CompassChangedEventArgs(new CompassData(dHeadingMagneticNorth)));
        }
    }
}
