// Stand-in for Android starting the app: it does Android's part and no more. It sets the data
// folder, creates the launcher activity (Droid/MainActivity) as Android would, runs its OnCreate,
// OnStart and OnResume on the main looper (the UI thread), and prints the page that is shown (its
// type and title) each time it changes, until it is stopped. It takes the user's input on stdin, a
// command a line, as Android delivers touches on the UI thread and as the web page's script calls
// the PointMan bridge (on a thread of its own), and prints what the user would see: pages, the
// popups the app shows (dialogs, toasts), each screen of Android views it adds over the page (a
// fragment, such as the camera) as it opens and closes, each web page loaded and each script the
// app evaluates in a web view, and each intent it hands to another app.
//   show                      lists the shown page's controls, then those of the screens over it
//   tap TEXT                  taps a button, menu or list item, dialog button or link by its text
//                             (or an image button by its image's name), or a screen's button
//   type PLACEHOLDER = TEXT   types into the entry with that placeholder
//   pick ITEM                 picks the item of the picker that holds it
//   call METHOD [ARGS]        calls the bridge method of the page's web view; ARGS a JSON array
//   gps LON LAT [ALT]         gives the phone's GPS provider a fix, as an emulator's geo fix does
//   back                      presses back
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Locations;
using Android.OS;
using PointManVS.Droid;
using PointManVS.ui;
using Xamarin.Forms;
using AWebView = Android.Webkit.WebView;

namespace AndroidHost
{
    public static class Program
    {
        private static readonly Handler g_oHandler = new Handler(Looper.MainLooper);
        private static MainActivity g_oActivity;
        private static Timer g_oPrinter;

        public static int Main(string[] aArgs)
        {
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("POINTMAN_DATA")))
            {
                System.Environment.SetEnvironmentVariable("POINTMAN_DATA",
                    Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".pointman"));
            }
            Console.WriteLine("Data folder: " + System.Environment.GetEnvironmentVariable("POINTMAN_DATA"));

            Start(oPage => Console.WriteLine("Page shown: " + oPage.GetType().FullName + " \"" + oPage.Title + "\""));
            Android.Content.Intent.Started += o => Console.WriteLine("Intent started: " + Regex.Replace(o.ToString(), @"\s*\n\s*", " ")
                + (o.HandledBy == null ? " (no installed app takes it)" : " -> " + o.HandledBy.FlattenToShortString()));
            string szLine;
            while ((szLine = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(Run(szLine.Trim()));
                }
                catch (Exception oEx)
                {
                    Console.WriteLine("Error: " + (oEx.InnerException ?? oEx).Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Launches MainActivity on the main looper and reports every new page that the
        /// application shows, then each popup shown on it, and each page loaded and script
        /// evaluated in its web views.
        /// </summary>
        public static void Start(Action<Page> fnOnPageShown)
        {
            g_oHandler.Post(() =>
            {
                g_oActivity = new MainActivity();
                g_oActivity.PerformCreate(null);
                g_oActivity.PerformStart();
                g_oActivity.PerformResume();
            });

            Page oShown = null;
            List<Android.App.Fragment> aScreens = new List<Android.App.Fragment>();
            HashSet<object> aSeen = new HashSet<object>();
            Dictionary<AWebView, int> aScripts = new Dictionary<AWebView, int>();
            Dictionary<AWebView, string> aUrls = new Dictionary<AWebView, string>();
            g_oPrinter = new Timer(_ => g_oHandler.Post(() =>
            {
                Page oPage = Xamarin.Forms.Application.Current?.MainPage;
                if (oPage == null)
                    return;
                if (oPage != oShown)
                {
                    oShown = oPage;
                    fnOnPageShown(oPage);
                }
                List<Android.App.Fragment> aNow = g_oActivity.FragmentManager.Fragments.ToList();
                foreach (Android.App.Fragment o in aNow.Except(aScreens))
                    Console.WriteLine("Screen shown: " + o.GetType().FullName);
                foreach (Android.App.Fragment o in aScreens.Except(aNow))
                    Console.WriteLine("Screen closed: " + o.GetType().FullName);
                aScreens = aNow;
                List<Element> aVisible = Visible(oPage).ToList();
                foreach (PopupLayout oPopup in aVisible.OfType<PopupLayout>().Where(o => aSeen.Add(o)))
                {
                    Console.WriteLine("Popup: " + string.Join(" | ", Visible(oPopup).Select(Describe).Where(o => o != null)));
                }
                foreach (AWebView oWeb in WebViews(aVisible))
                {
                    if (oWeb.Url != null && (!aUrls.TryGetValue(oWeb, out string szUrl) || szUrl != oWeb.Url))
                        Console.WriteLine("Web page: " + (aUrls[oWeb] = oWeb.Url));
                    IReadOnlyList<string> aAll = oWeb.Scripts;
                    aScripts.TryGetValue(oWeb, out int nDone);
                    foreach (string sz in aAll.Skip(nDone))
                        Console.WriteLine("Script: " + sz.Replace("\n", " "));
                    aScripts[oWeb] = aAll.Count;
                }
            }), null, 0, 100);
        }

        /// <summary>Runs one command line; the answer is what the user would read.</summary>
        private static string Run(string szLine)
        {
            string szVerb = szLine.Split(' ')[0];
            string szArg = szLine.Substring(szVerb.Length).Trim();
            switch (szVerb)
            {
                case "show":
                    return OnUi(() => string.Join(System.Environment.NewLine,
                        Visible(Xamarin.Forms.Application.Current.MainPage).Select(Describe).Concat(ScreenViews().Select(Describe)).Where(o => o != null)));
                case "tap":
                    return OnUi(() => Tap(szArg));
                case "type":
                    return OnUi(() =>
                    {
                        string[] a = szArg.Split(new[] { " = " }, 2, StringSplitOptions.None);
                        Entry oEntry = Controls<Entry>().First(o => Same(o.Placeholder, a[0]));
                        oEntry.Text = a.Length > 1 ? a[1] : "";
                        return "Typed.";
                    });
                case "pick":
                    return OnUi(() =>
                    {
                        Picker oPicker = Controls<Picker>().First(o => o.Items.Any(s => Same(s, szArg)));
                        oPicker.SelectedIndex = oPicker.Items.IndexOf(oPicker.Items.First(s => Same(s, szArg)));
                        return "Picked.";
                    });
                case "call":
                    return Call(szArg);
                case "gps":
                    return OnUi(() =>
                    {
                        double[] a = szArg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(o => double.Parse(o, CultureInfo.InvariantCulture)).ToArray();
                        Location oFix = new Location(LocationManager.GpsProvider) { Longitude = a[0], Latitude = a[1], Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                        if (a.Length > 2)
                            oFix.Altitude = a[2];
                        ((LocationManager)g_oActivity.GetSystemService(Android.Content.Context.LocationService)).SetTestProviderLocation(LocationManager.GpsProvider, oFix);
                        return "Fix given.";
                    });
                case "back":
                    return OnUi(() => { g_oActivity.OnBackPressed(); return "Back."; });
                default:
                    return "Commands: show, tap TEXT, type PLACEHOLDER = TEXT, pick ITEM, call METHOD [ARGS], gps LON LAT [ALT], back";
            }
        }

        /// <summary>Taps the first visible control whose text (or image) is szText, as a touch would.</summary>
        private static string Tap(string szText)
        {
            // The screens lie over the page: their buttons take the touch first.
            if (ScreenViews().OfType<Android.Widget.Button>().FirstOrDefault(o => Same(o.Text, szText)) is Android.Widget.Button oScreenBtn)
            {
                oScreenBtn.PerformClick();
                return "Tapped.";
            }
            foreach (Element o in Visible(Xamarin.Forms.Application.Current.MainPage))
            {
                if (o is ButtonEx oImageBtn && string.IsNullOrWhiteSpace(oImageBtn.Text) && Same(oImageBtn.ImageRC, szText)
                    || o is Button oBtn && Same(oBtn.Text, szText))
                {
                    if (!((Button)o).IsEnabled || ((Button)o).InputTransparent)
                        return "Not enabled: " + szText;
                    ((IButtonController)o).SendClicked();
                    return "Tapped.";
                }
                if (o is ListView oList && oList.ItemsSource != null)
                {
                    object oItem = oList.ItemsSource.Cast<object>().FirstOrDefault(i => Same(ItemText(i), szText));
                    if (oItem != null)
                    {
                        oList.SelectedItem = oItem;
                        return "Tapped.";
                    }
                }
                if (o is View oView && Same(Text(o), szText) && oView.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    oView.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(oView);
                    return "Tapped.";
                }
            }
            return "Not found: " + szText;
        }

        /// <summary>
        /// Calls a bridge method of the shown page's web view on a thread of its own, as the web
        /// page's script does; the arguments are converted to the method's parameter types.
        /// </summary>
        private static string Call(string szArg)
        {
            string szMethod = szArg.Split(' ')[0];
            string szJson = szArg.Substring(szMethod.Length).Trim();
            JsonElement[] aArgs = szJson.Length > 0 ? JsonSerializer.Deserialize<JsonElement[]>(szJson) : new JsonElement[0];
            Java.Lang.Object oBridge = OnUi(() => WebViews(Visible(Xamarin.Forms.Application.Current.MainPage).ToList())
                .Select(o => o.JavascriptInterfaces.TryGetValue("PointMan", out Java.Lang.Object b) ? b : null).First(o => o != null));
            MethodInfo oMethod = oBridge.GetType().GetMethods().First(m => m.GetCustomAttribute<Android.Webkit.JavascriptInterfaceAttribute>() != null
                && (m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name ?? m.Name) == szMethod && m.GetParameters().Length == aArgs.Length);
            object[] aValues = oMethod.GetParameters().Select((p, i) => aArgs[i].ValueKind == JsonValueKind.String && p.ParameterType != typeof(string)
                ? Convert.ChangeType(aArgs[i].GetString(), p.ParameterType)
                : aArgs[i].ValueKind == JsonValueKind.String || p.ParameterType != typeof(string) ? aArgs[i].Deserialize(p.ParameterType) : aArgs[i].GetRawText()).ToArray();
            object oResult = oMethod.Invoke(oBridge, aValues);
            return oMethod.ReturnType == typeof(void) ? "Called." : "Returned: " + oResult;
        }

        private static T OnUi<T>(Func<T> fn)
        {
            T oResult = default(T);
            Exception oError = null;
            using (ManualResetEventSlim oDone = new ManualResetEventSlim())
            {
                g_oHandler.Post(() =>
                {
                    try { oResult = fn(); }
                    catch (Exception oEx) { oError = oEx; }
                    oDone.Set();
                });
                oDone.Wait();
            }
            if (oError != null)
                throw oError;
            return oResult;
        }

        /// <summary>The element and its visible logical descendants, depth first.</summary>
        private static IEnumerable<Element> Visible(Element oElement)
        {
            if (oElement is VisualElement oVisual && !oVisual.IsVisible)
                yield break;
            yield return oElement;
            foreach (Element oChild in ((IElementController)oElement).LogicalChildren.ToList())
                foreach (Element o in Visible(oChild))
                    yield return o;
        }

        private static IEnumerable<T> Controls<T>() => Visible(Xamarin.Forms.Application.Current.MainPage).OfType<T>();

        /// <summary>The Android view and its descendants, in view-tree order.</summary>
        private static IEnumerable<Android.Views.View> Tree(Android.Views.View o) => new[] { o }.Concat(o is Android.Views.ViewGroup g
            ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Tree(g.GetChildAt(i))) : Enumerable.Empty<Android.Views.View>());

        /// <summary>The views of the screens the app adds over the page (the activity's fragments), in view-tree order.</summary>
        private static IEnumerable<Android.Views.View> ScreenViews() => g_oActivity.FragmentManager.Fragments.Where(o => o.View != null).SelectMany(o => Tree(o.View));

        private static IEnumerable<AWebView> WebViews(List<Element> aElements)
        {
            return aElements.OfType<VisualElement>().Select(o => Xamarin.Forms.Platform.Android.Platform.GetRenderer(o)?.View)
                .Where(o => o != null).SelectMany(Tree).OfType<AWebView>().Distinct();
        }

        /// <summary>One line for a control a user can read or use; null for layouts.</summary>
        private static string Describe(Element o)
        {
            switch (o)
            {
                case Button b: return "[button] " + (string.IsNullOrWhiteSpace(b.Text) ? (b as ButtonEx)?.ImageRC : b.Text) + (b.IsEnabled ? "" : " (disabled)");
                case Entry e: return "[entry] " + e.Placeholder + " = " + (e.IsPassword ? new string('*', e.Text?.Length ?? 0) : e.Text);
                case Picker p: return "[picker] " + p.SelectedItem + " (" + string.Join(", ", p.Items) + ")";
                case ListView l: return l.ItemsSource == null ? null : "[list] " + string.Join(", ", l.ItemsSource.Cast<object>().Select(ItemText));
                case Label l: return string.IsNullOrWhiteSpace(Text(l)) ? null : "[text] " + Text(l);
                case Switch s: return "[switch] " + s.IsToggled;
                case Layout _: return null;
                default: return WebViews(new List<Element> { o }).FirstOrDefault() is AWebView w ? "[web] " + w.Url : null;
            }
        }

        /// <summary>One line for a screen's button or text; null for other views and empty texts.</summary>
        private static string Describe(Android.Views.View o)
        {
            switch (o)
            {
                case Android.Widget.Button b: return "[button] " + b.Text;
                case Android.Widget.TextView t: return string.IsNullOrWhiteSpace(t.Text) ? null : "[text] " + t.Text.Trim().Replace("\n", " / ");
                default: return null;
            }
        }

        private static string Text(Element o) => o is Label l ? (l.FormattedText?.ToString() ?? l.Text)?.Trim().Replace("\n", " / ") : null;

        private static string ItemText(object oItem) => (oItem.GetType().GetProperty("Name")?.GetValue(oItem)
            ?? oItem.GetType().GetProperty("Text")?.GetValue(oItem) ?? oItem)?.ToString();

        private static bool Same(string sz, string szText) => sz != null && string.Equals(sz.Trim(), szText.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
