// Stand-in for the core of Mono.Android: Android (Manifest, Resource), Android.OS, Android.Content
// (+ PM, Res), Android.App, Android.Accounts, Android.Database, Android.Util, Android.Provider and
// the namespaces the app only imports. Plain behaviour: one data folder (POINTMAN_DATA, or a temp
// folder when unset) holds every storage folder; one main looper thread runs what is posted to it,
// and what an await on it resumes;
// shared preferences are kept as Android keeps them, a file a store under
// data/com.lorvadex.pointman/shared_prefs, and accounts in the data folder too; every permission is
// granted; the app's resources are read from the assembly that declares their ids. An intent the
// app starts for another app is recorded (Intent.StartedIntents, Intent.Started) and taken by the
// stock phone's app for it (a browser, maps, mail, a file viewer, the settings, the chooser); an
// intent no installed app takes throws ActivityNotFoundException, as on Android.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

// Namespaces the app only imports: a type of each (none is used), so that the namespace exists.
namespace Android.Runtime { public sealed class RegisterAttribute : Attribute { } }
namespace Android.Preferences { public static class PreferenceManager { } }
namespace Android.Telephony { public class TelephonyManager : Java.Lang.Object { } }
namespace Android.Icu.Util { public class ULocale : Java.Lang.Object { } }
namespace Android.Hardware { public class SensorManager : Java.Lang.Object { } }
namespace Android.Database.Sqlite { public class SQLiteException : Java.Lang.RuntimeException { } }
namespace Android.Text.Method { public class DigitsKeyListener : Java.Lang.Object { } }
namespace Android.Bluetooth.LE { public class BluetoothLeScanner : Java.Lang.Object { } }
namespace Brimeto.ITRF.Android { internal static class Placeholder { } }

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string CallPhone = "android.permission.CALL_PHONE";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    /// <summary>The framework's own resource ids (android.R).</summary>
    public static class Resource
    {
        public static class Attribute
        {
            public const int StateChecked = 16842912;
            public const int StateEnabled = 16842910;
            public const int StatePressed = 16842919;
        }
        public static class Id
        {
            public const int Content = 16908290;
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { O = 26, P = 28, Q = 29 }
    public enum ParcelFileMode { ReadOnly = 0x10000000 }

    public static class Build
    {
        /// <summary>
        /// Fixed values here. On a device, Build reports the phone's own maker and model.
        /// </summary>
        public static string Manufacturer => "PointManVS";
        public static string Model => "Host";
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 29 and release "10". Code that branches on SdkInt or Release only ever
            /// takes the Android 10 path on this host.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
            public static string Release => "10";
        }
    }

    public interface IParcelable { }

    /// <summary>The folders of this host: all under one data folder.</summary>
    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";
        public const string DirectoryPictures = "Pictures";
        private static readonly Lazy<string> g_szRoot = new Lazy<string>(() =>
        {
            string szRoot = System.Environment.GetEnvironmentVariable("POINTMAN_DATA");
            if (string.IsNullOrEmpty(szRoot)) szRoot = System.IO.Directory.CreateTempSubdirectory("pointman-").FullName;
            System.IO.Directory.CreateDirectory(szRoot);
            return szRoot;
        });
        /// <summary>The data folder, or a folder under it (created).</summary>
        internal static Java.IO.File Folder(params string[] aParts)
        {
            string szPath = System.IO.Path.Combine(new[] { g_szRoot.Value }.Concat(aParts).ToArray());
            System.IO.Directory.CreateDirectory(szPath);
            return new Java.IO.File(szPath);
        }
        public static Java.IO.File ExternalStorageDirectory => Folder("sdcard");
        public static Java.IO.File GetExternalStoragePublicDirectory(string szType) => Folder("sdcard", szType);
    }

    public static class SystemClock
    {
        public static long ElapsedRealtime() => System.Environment.TickCount64;
    }

    /// <summary>A message loop on its own thread. The main looper is the UI thread of this host.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        private readonly BlockingCollection<Action> m_aQueue = new BlockingCollection<Action>();
        private readonly Thread m_oThread;
        private static readonly Lazy<Looper> g_oMain = new Lazy<Looper>(() => new Looper("main", true));
        [ThreadStatic] private static Looper g_oCurrent;
        private readonly bool m_bMain;

        internal Looper(string szName, bool bMain = false)
        {
            m_bMain = bMain;
            m_oThread = new Thread(Loop) { IsBackground = true, Name = szName };
            m_oThread.Start();
        }
        public static Looper MainLooper => g_oMain.Value;
        /// <summary>The looper of the calling thread, or null.</summary>
        public static Looper MyLooper() => g_oCurrent;
        public Thread Thread => m_oThread;
        public bool IsCurrentThread => Thread.CurrentThread == m_oThread;
        /// <summary>Queues the action; false once the looper has quit, as Android's Handler.post.</summary>
        internal bool Post(Action oAction)
        {
            try { m_aQueue.Add(oAction); return true; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>Ends the loop once the messages already posted have run.</summary>
        public void QuitSafely() => m_aQueue.CompleteAdding();

        private void Loop()
        {
            g_oCurrent = this;
            // As on Android, an await on the main thread resumes there.
            if (m_bMain)
                SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            foreach (Action oAction in m_aQueue.GetConsumingEnumerable())
            {
                // An exception in a posted action is logged and the loop goes on. On Android, an
                // uncaught exception on the looper's thread ends the process.
                try { oAction(); }
                catch (System.Exception oEx) { Android.Util.Log.Error("Looper", oEx.ToString()); }
            }
        }
    }

    /// <summary>Posts a continuation to its looper, as the main thread's context does on Android.</summary>
    internal sealed class LooperContext : SynchronizationContext
    {
        private readonly Looper m_oLooper;
        public LooperContext(Looper oLooper) { m_oLooper = oLooper; }
        public override void Post(SendOrPostCallback fnCallback, object oState) => m_oLooper.Post(() => fnCallback(oState));
        public override SynchronizationContext CreateCopy() => this;
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper m_oLooper;
        public Handler(Looper oLooper) { m_oLooper = oLooper; }
        public bool Post(Action oAction) => m_oLooper.Post(oAction);
        public bool Post(Java.Lang.IRunnable oRunnable) => Post(oRunnable.Run);
    }

    /// <summary>A thread with its own looper.</summary>
    public class HandlerThread : Java.Lang.Object
    {
        private readonly string m_szName;
        public HandlerThread(string szName) { m_szName = szName; }
        public Looper Looper { get; private set; }
        public void Start() => Looper = new Looper(m_szName);
        public bool QuitSafely() { Looper?.QuitSafely(); return Looper != null; }
        public void Join() => Looper?.Thread.Join();
    }

    public interface IBinder { }
    public class Binder : Java.Lang.Object, IBinder { }

    /// <summary>A map of typed values.</summary>
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> m_aValues = new Dictionary<string, object>();
        private T Get<T>(string szKey, T oDefault) => m_aValues.TryGetValue(szKey, out object o) && o is T t ? t : oDefault;
        public bool ContainsKey(string szKey) => m_aValues.ContainsKey(szKey);
        public void PutString(string szKey, string szValue) => m_aValues[szKey] = szValue;
        public void PutParcelable(string szKey, IParcelable oValue) => m_aValues[szKey] = oValue;
        public void PutInt(string szKey, int nValue) => m_aValues[szKey] = nValue;
        public void PutFloat(string szKey, float dValue) => m_aValues[szKey] = dValue;
        internal void Put(string szKey, object oValue) => m_aValues[szKey] = oValue;
        /// <summary>The value of the key as it was put (a string, int, bool, parcelable or list of parcelables), or null.</summary>
        public object Get(string szKey) => m_aValues.TryGetValue(szKey, out object o) ? o : null;
        public ICollection<string> KeySet() => m_aValues.Keys.ToList();
        public string GetString(string szKey) => Get<string>(szKey, null);
        public string GetString(string szKey, string szDefault) => Get(szKey, szDefault);
        public int GetInt(string szKey) => Get(szKey, 0);
        public int GetInt(string szKey, int nDefault) => Get(szKey, nDefault);
        public float GetFloat(string szKey) => Get(szKey, 0f);
        public float GetFloat(string szKey, float dDefault) => Get(szKey, dDefault);
        public int[] GetIntArray(string szKey) => Get<int[]>(szKey, null);
        public bool[] GetBooleanArray(string szKey) => Get<bool[]>(szKey, null);
    }

    public class ParcelFileDescriptor : Java.Lang.Object
    {
        public Java.IO.File File { get; private set; }
        /// <summary>
        /// No descriptor is opened and the mode is ignored. Only the file's existence is checked,
        /// where Android opens the file in the given mode.
        /// </summary>
        public static ParcelFileDescriptor Open(Java.IO.File oFile, ParcelFileMode eMode)
        {
            if (!System.IO.File.Exists(oFile.Path)) throw new Java.IO.FileNotFoundException(oFile.Path);
            return new ParcelFileDescriptor { File = oFile };
        }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0 }

    public interface IAttributeSet { }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Fixed metrics of one display. On Android they come from the device's screen.
        /// </summary>
        public float Density { get; set; } = 2.625f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
    }

    public static class Log
    {
        /// <summary>
        /// Returns 0 here. Android's Log.e returns the number of bytes written.
        /// </summary>
        public static int Error(string szTag, string szMsg)
        {
            Console.Error.WriteLine("E/" + szTag + ": " + szMsg);
            return 0;
        }
    }

    public sealed class Size : Java.Lang.Object
    {
        public Size(int nWidth, int nHeight) { Width = nWidth; Height = nHeight; }
        public int Width { get; }
        public int Height { get; }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    public enum LaunchMode { Standard = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum PackageInfoFlags { }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// The apps of a stock phone that take other apps' intents, in the order they are asked:
        /// the system's chooser and settings, maps (geo: and Google Maps links), a browser (http,
        /// https), mail (send) and a file viewer (content:, file:). Nothing else is installed: an
        /// app's own action such as com.brimeto.tmm.LOGIN finds no activity.
        /// </summary>
        private static readonly (string, string, Func<Intent, bool>)[] g_aInstalled =
        {
            ("android", "com.android.internal.app.ChooserActivity", o => o.Action == Intent.ActionChooser),
            ("com.android.settings", "com.android.settings.Settings", o => o.Action != null && o.Action.StartsWith("android.settings.")),
            ("com.google.android.apps.maps", "com.google.android.maps.MapsActivity", o => o.Action == Intent.ActionView && (o.Data?.Scheme == "geo"
                || ((o.Data?.Scheme == "https" || o.Data?.Scheme == "http") && (o.Data.Authority == "www.google.com" || o.Data.Authority == "maps.google.com") && o.Data.Path.StartsWith("/maps")))),
            ("com.android.chrome", "com.google.android.apps.chrome.Main", o => o.Action == Intent.ActionView && (o.Data?.Scheme == "https" || o.Data?.Scheme == "http")),
            ("com.google.android.gm", "com.google.android.gm.ComposeActivityGmailExternal", o => o.Action == Intent.ActionSend || o.Action == Intent.ActionSendMultiple),
            ("com.google.android.apps.docs", "com.google.android.apps.docs.app.DocumentOpenerActivity", o => o.Action == Intent.ActionView && (o.Data?.Scheme == "content" || o.Data?.Scheme == "file")),
        };

        /// <summary>The first installed activity that takes the intent (of its package, when it names one), or null.</summary>
        internal static ComponentName Resolve(Intent oIntent)
        {
            foreach ((string szPackage, string szClass, Func<Intent, bool> fnTakes) in g_aInstalled)
            {
                if ((oIntent.Package == null || oIntent.Package == szPackage) && fnTakes(oIntent)) return new ComponentName(szPackage, szClass);
            }
            return null;
        }

        /// <summary>The version of this host's one package (the entry assembly's).</summary>
        public PackageInfo GetPackageInfo(string szPackageName, PackageInfoFlags eFlags)
        {
            // The package name is not checked, so any name gets this version. Android throws
            // PackageManager.NameNotFoundException for a package that is not installed.
            Version oVersion = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(PackageManager).Assembly).GetName().Version;
            return new PackageInfo { PackageName = szPackageName, VersionName = oVersion.ToString(3) };
        }
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int[][] aStates, int[] aColors) { States = aStates; Colors = aColors; }
        public int[][] States { get; }
        public int[] Colors { get; }
    }

    /// <summary>
    /// The app's resources: an id of a generated Resource class (Resource.Drawable.icon) names the
    /// file Resources/drawable/icon.png, read from the embedded resources of the assembly that
    /// declares the id (a resource name ending in drawable.icon.png, or drawable/icon.png).
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        public class Theme : Java.Lang.Object { }

        private static Dictionary<int, (System.Reflection.Assembly, string, string)> g_aIds;

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        /// <summary>This host has no compiled resources: an unknown name gives 0, as on Android.</summary>
        public int GetIdentifier(string szName, string szDefType, string szDefPackage) => 0;
        /// <summary>
        /// The id is ignored: every dimension is 14 units times the density. Android returns the
        /// resource's own size and throws Resources.NotFoundException for an unknown id.
        /// </summary>
        public int GetDimensionPixelSize(int nId) => (int)(14 * DisplayMetrics.Density);
        /// <summary>A drawable resource at the display's density; a blank drawable when the file is not in the app.</summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int nId, Theme oTheme)
        {
            Android.Graphics.Bitmap oBitmap = Android.Graphics.BitmapFactory.DecodeResource(this, nId, new Android.Graphics.BitmapFactory.Options { InScaled = false });
            // Android throws Resources.NotFoundException for an id it has no resource for. Here a
            // missing file gives a blank drawable instead.
            return oBitmap == null ? new Android.Graphics.Drawables.Drawable() : new Android.Graphics.Drawables.BitmapDrawable(oBitmap, DisplayMetrics.Density);
        }

        /// <summary>The bytes of the resource file of the id, or null.</summary>
        internal static byte[] ReadResource(int nId)
        {
            if (g_aIds == null)
            {
                var aIds = new Dictionary<int, (System.Reflection.Assembly, string, string)>();
                foreach (System.Reflection.Assembly oAssembly in AppDomain.CurrentDomain.GetAssemblies().Where(o => !o.IsDynamic && o.GetManifestResourceNames().Length > 0))
                {
                    Type[] aTypes;
                    try { aTypes = oAssembly.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { aTypes = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type oKind in aTypes.Where(t => t.IsNested && t.DeclaringType.Name == "Resource" && !t.DeclaringType.IsNested))
                    {
                        foreach (System.Reflection.FieldInfo o in oKind.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                            aIds[(int)o.GetRawConstantValue()] = (oAssembly, oKind.Name.ToLowerInvariant(), o.Name);
                    }
                }
                g_aIds = aIds;
            }
            if (!g_aIds.TryGetValue(nId, out var oId)) return null;
            string szPrefix = "." + oId.Item2 + "." + oId.Item3 + ".";
            string szName = oId.Item1.GetManifestResourceNames().FirstOrDefault(sz =>
            {
                string szDotted = "." + sz.Replace('/', '.').Replace('\\', '.');
                int n = szDotted.LastIndexOf(szPrefix, StringComparison.Ordinal);
                return n >= 0 && szDotted.IndexOf('.', n + szPrefix.Length) < 0;
            });
            if (szName == null) return null;
            using (System.IO.Stream oStream = oId.Item1.GetManifestResourceStream(szName))
            using (System.IO.MemoryStream oData = new System.IO.MemoryStream())
            {
                oStream.CopyTo(oData);
                return oData.ToArray();
            }
        }
    }
}

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }
    [Flags] public enum ActivityFlags { GrantReadUriPermission = 0x1, GrantWriteUriPermission = 0x2, ClearTop = 0x4000000, NewTask = 0x10000000 }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException() { }
        public ActivityNotFoundException(string szMessage) : base(szMessage) { }
    }

    public interface ISharedPreferences
    {
        bool GetBoolean(string szKey, bool bDefault);
        float GetFloat(string szKey, float dDefault);
        int GetInt(string szKey, int nDefault);
        string GetString(string szKey, string szDefault);
        ISharedPreferencesEditor Edit();
    }
    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string szKey, bool bValue);
        ISharedPreferencesEditor PutFloat(string szKey, float dValue);
        ISharedPreferencesEditor PutInt(string szKey, int nValue);
        ISharedPreferencesEditor PutString(string szKey, string szValue);
        bool Commit();
        void Apply();
    }

    /// <summary>
    /// A preferences store, kept as Android keeps it: an XML file of its name in the app's
    /// shared_prefs folder (NAME.xml, Android's format), read at first use. An editor gathers its
    /// puts; Commit or Apply puts them in the store and writes the file. Reads see committed values.
    /// </summary>
    internal class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        private readonly string m_szFile;
        private readonly Dictionary<string, object> m_aValues = new Dictionary<string, object>();

        public SharedPreferences(string szFile)
        {
            m_szFile = szFile;
            if (!System.IO.File.Exists(szFile)) return;
            try
            {
                foreach (System.Xml.Linq.XElement o in System.Xml.Linq.XDocument.Load(szFile).Root.Elements())
                {
                    string szKey = (string)o.Attribute("name"), szValue = (string)o.Attribute("value");
                    switch (o.Name.LocalName)
                    {
                        case "string": m_aValues[szKey] = o.Value; break;
                        case "boolean": m_aValues[szKey] = szValue == "true"; break;
                        case "int": m_aValues[szKey] = int.Parse(szValue, System.Globalization.CultureInfo.InvariantCulture); break;
                        case "float": m_aValues[szKey] = float.Parse(szValue, System.Globalization.CultureInfo.InvariantCulture); break;
                        case "long": m_aValues[szKey] = long.Parse(szValue, System.Globalization.CultureInfo.InvariantCulture); break;
                    }
                }
            }
            catch (Exception oEx) when (oEx is System.Xml.XmlException || oEx is FormatException)
            {
                Android.Util.Log.Error("SharedPreferences", "Cannot read " + szFile + ": " + oEx.Message);
            }
        }

        private T Get<T>(string szKey, T oDefault) { lock (m_aValues) return m_aValues.TryGetValue(szKey, out object o) && o is T t ? t : oDefault; }
        public bool GetBoolean(string szKey, bool bDefault) => Get(szKey, bDefault);
        public float GetFloat(string szKey, float dDefault) => Get(szKey, dDefault);
        public int GetInt(string szKey, int nDefault) => Get(szKey, nDefault);
        public string GetString(string szKey, string szDefault) => Get(szKey, szDefault);
        public ISharedPreferencesEditor Edit() => new Editor(this);

        /// <summary>Puts the changes (a null value removes its key) and writes the file, replacing it whole.</summary>
        private bool Commit(Dictionary<string, object> aChanges)
        {
            lock (m_aValues)
            {
                foreach (KeyValuePair<string, object> o in aChanges)
                {
                    if (o.Value == null) m_aValues.Remove(o.Key); else m_aValues[o.Key] = o.Value;
                }
                var oMap = new System.Xml.Linq.XElement("map", m_aValues.Select(o =>
                {
                    string szType = o.Value is string ? "string" : o.Value is bool ? "boolean" : o.Value is int ? "int" : o.Value is float ? "float" : "long";
                    var oElement = new System.Xml.Linq.XElement(szType, new System.Xml.Linq.XAttribute("name", o.Key));
                    if (o.Value is string sz) oElement.Value = sz;
                    else oElement.Add(new System.Xml.Linq.XAttribute("value", o.Value is bool b ? (b ? "true" : "false") : Convert.ToString(o.Value, System.Globalization.CultureInfo.InvariantCulture)));
                    return oElement;
                }));
                try
                {
                    string szTemp = m_szFile + ".bak";
                    new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"), oMap).Save(szTemp);
                    System.IO.File.Move(szTemp, m_szFile, true);
                    return true;
                }
                catch (System.IO.IOException oEx)
                {
                    Android.Util.Log.Error("SharedPreferences", "Cannot write " + m_szFile + ": " + oEx.Message);
                    return false;
                }
            }
        }

        private class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly SharedPreferences m_oStore;
            private readonly Dictionary<string, object> m_aChanges = new Dictionary<string, object>();
            public Editor(SharedPreferences oStore) { m_oStore = oStore; }
            private ISharedPreferencesEditor Put(string szKey, object oValue) { lock (m_aChanges) m_aChanges[szKey] = oValue; return this; }
            public ISharedPreferencesEditor PutBoolean(string szKey, bool bValue) => Put(szKey, bValue);
            public ISharedPreferencesEditor PutFloat(string szKey, float dValue) => Put(szKey, dValue);
            public ISharedPreferencesEditor PutInt(string szKey, int nValue) => Put(szKey, nValue);
            public ISharedPreferencesEditor PutString(string szKey, string szValue) => Put(szKey, szValue);
            public bool Commit()
            {
                Dictionary<string, object> aChanges;
                lock (m_aChanges) { aChanges = new Dictionary<string, object>(m_aChanges); m_aChanges.Clear(); }
                return m_oStore.Commit(aChanges);
            }
            /// <summary>
            /// Writes the file before returning. Android's apply changes memory at once and writes
            /// to disk in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }

    /// <summary>An application environment. All contexts share the one process's services.</summary>
    public class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string CameraService = "camera";
        public const string ConnectivityService = "connectivity";
        public const string LocationService = "location";
        public const string NotificationService = "notification";

        private static readonly ConcurrentDictionary<string, Java.Lang.Object> g_aServices = new ConcurrentDictionary<string, Java.Lang.Object>();
        private static readonly ConcurrentDictionary<string, SharedPreferences> g_aPreferences = new ConcurrentDictionary<string, SharedPreferences>();
        private static readonly List<(BroadcastReceiver, IntentFilter)> g_aReceivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static readonly Resources g_oResources = new Resources();

        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual string PackageName => "com.lorvadex.pointman";
        public virtual PackageManager PackageManager { get; } = new PackageManager();
        public virtual Resources Resources => g_oResources;
        public virtual Resources.Theme Theme { get; } = new Resources.Theme();
        public virtual Looper MainLooper => Looper.MainLooper;
        public virtual Java.IO.File FilesDir => Android.OS.Environment.Folder("data", PackageName, "files");

        public virtual Permission CheckSelfPermission(string szPermission) => Permission.Granted;
        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        public virtual ISharedPreferences GetSharedPreferences(string szName, FileCreationMode eMode)
        {
            return g_aPreferences.GetOrAdd(szName, _ => new SharedPreferences(System.IO.Path.Combine(Android.OS.Environment.Folder("data", PackageName, "shared_prefs").Path, szName + ".xml")));
        }

        public virtual Java.Lang.Object GetSystemService(string szName)
        {
            return g_aServices.GetOrAdd(szName, sz =>
            {
                switch (sz)
                {
                    case AlarmService: return new Android.App.AlarmManager();
                    case CameraService: return new Android.Hardware.Camera2.CameraManager();
                    case ConnectivityService: return new Android.Net.ConnectivityManager();
                    case LocationService: return new Android.Locations.LocationManager();
                    case NotificationService: return new Android.App.NotificationManager();
                    default: return null;
                }
            });
        }

        public virtual Java.Lang.Object GetSystemService(Java.Lang.Class oClass)
        {
            return oClass.Type == typeof(Android.Views.Autofill.AutofillManager) ? g_aServices.GetOrAdd("autofill", _ => new Android.Views.Autofill.AutofillManager()) : null;
        }

        /// <summary>
        /// Always null. Android returns the string resource of the id, or throws
        /// Resources.NotFoundException when there is none.
        /// </summary>
        public string GetString(int nResId) => null;

        public virtual Intent RegisterReceiver(BroadcastReceiver oReceiver, IntentFilter oFilter)
        {
            lock (g_aReceivers) g_aReceivers.Add((oReceiver, oFilter));
            // Always null, because no sticky broadcast is kept. Android returns the latest sticky
            // intent that matches the filter.
            return null;
        }
        public virtual void UnregisterReceiver(BroadcastReceiver oReceiver)
        {
            lock (g_aReceivers) g_aReceivers.RemoveAll(o => o.Item1 == oReceiver);
        }
        /// <summary>Delivers a broadcast to the receivers registered for its action, on the main looper.</summary>
        public virtual void SendBroadcast(Intent oIntent)
        {
            List<BroadcastReceiver> aReceivers;
            // Only the action is matched. Android also matches an intent filter's categories and
            // data.
            lock (g_aReceivers) aReceivers = g_aReceivers.Where(o => o.Item2.Actions.Contains(oIntent.Action)).Select(o => o.Item1).ToList();
            foreach (BroadcastReceiver oReceiver in aReceivers) Looper.MainLooper.Post(() => oReceiver.OnReceive(this, oIntent));
        }

        /// <summary>
        /// Hands the intent to the installed app that takes it (see PackageManager), recorded in
        /// Intent.StartedIntents; when no app takes it, ActivityNotFoundException, as on Android.
        /// </summary>
        public virtual void StartActivity(Intent oIntent) => Intent.Start(oIntent, -1);
    }

    public class ContextWrapper : Context
    {
        /// <summary>
        /// Returns this context itself. Android's ContextWrapper returns the context it wraps.
        /// </summary>
        public virtual Context BaseContext => this;
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private static readonly List<Intent> g_aStarted = new List<Intent>();

        /// <summary>
        /// The intents the app has started for other apps (StartActivity, StartActivityForResult,
        /// Device.OpenUri, Launcher.OpenAsync), oldest first, each with the app that took it
        /// (HandledBy) and, for a result, its RequestCode. A chooser's target is its ExtraIntent.
        /// </summary>
        public static IReadOnlyList<Intent> StartedIntents { get { lock (g_aStarted) return g_aStarted.ToList(); } }
        /// <summary>Raised for each intent started for another app, on the thread that starts it, before it is handed on.</summary>
        public static event Action<Intent> Started;

        /// <summary>Records the intent and hands it on; with no app to take it, ActivityNotFoundException.</summary>
        internal static void Start(Intent oIntent, int nRequestCode)
        {
            oIntent.RequestCode = nRequestCode;
            oIntent.HandledBy = oIntent.ResolveActivity(null);
            if (oIntent.GetParcelableExtra(ExtraIntent) is Intent oTarget) oTarget.HandledBy = oTarget.ResolveActivity(null);
            lock (g_aStarted) g_aStarted.Add(oIntent);
            Started?.Invoke(oIntent);
            if (oIntent.HandledBy == null) throw new ActivityNotFoundException("No Activity found to handle " + oIntent);
        }

        public Intent() { }
        public Intent(string szAction) { Action = szAction; }
        public Intent(string szAction, Android.Net.Uri oUri) { Action = szAction; Data = oUri; }
        public Intent(Context oContext, Type oType) { Component = oType; }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public string Package { get; private set; }
        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }
        public Bundle Extras { get; private set; }
        /// <summary>The app that took the started intent (the chooser: "android"), or null when no installed app takes it.</summary>
        public ComponentName HandledBy { get; private set; }
        /// <summary>The request code of StartActivityForResult; -1 for StartActivity.</summary>
        public int RequestCode { get; private set; } = -1;

        private Intent Put(string szName, object oValue)
        {
            if (Extras == null) Extras = new Bundle();
            Extras.Put(szName, oValue);
            return this;
        }
        public Intent PutExtra(string szName, string szValue) => Put(szName, szValue);
        public Intent PutExtra(string szName, int nValue) => Put(szName, nValue);
        public Intent PutExtra(string szName, bool bValue) => Put(szName, bValue);
        public Intent PutExtra(string szName, IParcelable oValue) => Put(szName, oValue);
        public Intent PutParcelableArrayListExtra(string szName, IList<IParcelable> aValue) => Put(szName, aValue);
        public bool HasExtra(string szName) => Extras != null && Extras.ContainsKey(szName);
        public string GetStringExtra(string szName) => Extras?.GetString(szName);
        public int GetIntExtra(string szName, int nDefault) => Extras == null ? nDefault : Extras.GetInt(szName, nDefault);
        public Java.Lang.Object GetParcelableExtra(string szName) => Extras?.Get(szName) as Java.Lang.Object;
        public IList<IParcelable> GetParcelableArrayListExtra(string szName) => Extras?.Get(szName) as IList<IParcelable>;
        public Intent SetAction(string szAction) { Action = szAction; return this; }
        public Intent SetDataAndType(Android.Net.Uri oUri, string szType) { Data = oUri; Type = szType; return this; }
        public Intent SetType(string szType) { Type = szType; return this; }
        public Intent SetPackage(string szPackage) { Package = szPackage; return this; }
        public Intent SetFlags(ActivityFlags eFlags) { Flags = eFlags; return this; }
        public Intent AddFlags(ActivityFlags eFlags) { Flags |= eFlags; return this; }
        /// <summary>The activity that takes the intent: an activity of this app, else the installed app's (see PackageManager), or null.</summary>
        public ComponentName ResolveActivity(PackageManager oPm) => Component != null ? new ComponentName("com.lorvadex.pointman", Component.FullName) : PackageManager.Resolve(this);
        /// <summary>The system's chooser of the target, which keeps the target's URI grants.</summary>
        public static Intent CreateChooser(Intent oTarget, string szTitle)
        {
            Intent oChooser = new Intent(ActionChooser).Put(ExtraIntent, oTarget).Put(ExtraTitle, szTitle);
            oChooser.Flags = oTarget.Flags & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
            return oChooser;
        }

        /// <summary>As Android prints an intent, with its extras in full: Intent { act=... dat=... typ=... flg=0x... pkg=... extras={...} }.</summary>
        public override string ToString()
        {
            string Value(object o) => o is string sz ? sz : o is bool b ? (b ? "true" : "false") : o is System.Collections.IEnumerable a ? "[" + string.Join(", ", a.Cast<object>().Select(Value)) + "]" : o?.ToString() ?? "null";
            var aParts = new List<string>();
            if (Action != null) aParts.Add("act=" + Action);
            if (Data != null) aParts.Add("dat=" + Data);
            if (Type != null) aParts.Add("typ=" + Type);
            if (Flags != 0) aParts.Add("flg=0x" + ((int)Flags).ToString("x"));
            if (Package != null) aParts.Add("pkg=" + Package);
            if (Component != null) aParts.Add("cmp=" + Component.FullName);
            if (Extras != null) aParts.Add("extras={" + string.Join(", ", Extras.KeySet().Select(sz => sz + "=" + Value(Extras.Get(sz)))) + "}");
            return "Intent { " + string.Join(" ", aParts) + " }";
        }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string szPackageName, string szClassName) { PackageName = szPackageName; ClassName = szClassName; }
        public string PackageName { get; }
        public string ClassName { get; }
        public string FlattenToShortString() => PackageName + "/" + (ClassName.StartsWith(PackageName + ".") ? ClassName.Substring(PackageName.Length) : ClassName);
        public override string ToString() => "ComponentInfo{" + FlattenToShortString() + "}";
    }
    public class ContentResolver : Java.Lang.Object { }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string szAction) { Actions.Add(szAction); }
        public IntentFilter(string[] aActions) { Actions.AddRange(aActions); }
        public List<string> Actions { get; } = new List<string>();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ContentValues : Java.Lang.Object { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] aActions) { Actions = aActions; }
        public string[] Actions { get; }
    }

    public abstract class ContentProvider : Java.Lang.Object
    {
        public abstract bool OnCreate();
        /// <summary>
        /// Returns null for every URI. Android's default ContentProvider.openFile throws
        /// FileNotFoundException.
        /// </summary>
        public virtual ParcelFileDescriptor OpenFile(Android.Net.Uri uri, string mode) => null;
        public abstract Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
        public abstract string GetType(Android.Net.Uri uri);
        public abstract Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values);
        public abstract int Update(Android.Net.Uri uri, ContentValues values, string selection, string[] selectionArgs);
        public abstract int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] aAuthorities) { Authorities = aAuthorities; }
        public string[] Authorities { get; }
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public bool GrantUriPermissions { get; set; }
    }
}

namespace Android.Database
{
    public interface ICursor { }

    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        public MatrixCursor(string[] aColumnNames, int nInitialCapacity) { ColumnNames = aColumnNames; }
        public string[] ColumnNames { get; }
        public List<Java.Lang.Object[]> Rows { get; } = new List<Java.Lang.Object[]>();
        public void AddRow(Java.Lang.Object[] aColumnValues) => Rows.Add(aColumnValues);
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";

        /// <summary>Secure settings: this device's Android ID is 16 random hex digits, made once and kept in the data folder.</summary>
        public static class Secure
        {
            public const string AndroidId = "android_id";
            private static readonly object g_oLock = new object();
            public static string GetString(Android.Content.ContentResolver oResolver, string szName)
            {
                // Only the Android ID is kept. Any other name gives null, where Android returns
                // that setting's value.
                if (szName != AndroidId) return null;
                lock (g_oLock)
                {
                    string szFile = System.IO.Path.Combine(Android.OS.Environment.Folder("data", "system").Path, "android_id");
                    if (!System.IO.File.Exists(szFile)) System.IO.File.WriteAllText(szFile, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
                    return System.IO.File.ReadAllText(szFile).Trim();
                }
            }
        }
    }
}

namespace Android.Accounts
{
    /// <summary>
    /// Equality here is by reference. Android's Account equals another with the same name and type.
    /// </summary>
    public class Account : Java.Lang.Object, IParcelable
    {
        public Account(string szName, string szType) { Name = szName; Type = szType; }
        public string Name { get; }
        public string Type { get; }
    }

    public interface IAccountManagerFuture { Java.Lang.Object Result { get; } }
    public interface IAccountManagerCallback { }

    /// <summary>The answer of an account request, computed when Result is first read (which blocks).</summary>
    internal class AccountManagerFuture : Java.Lang.Object, IAccountManagerFuture
    {
        private readonly Lazy<Java.Lang.Object> m_oResult;
        public AccountManagerFuture(Func<Java.Lang.Object> fnResult) { m_oResult = new Lazy<Java.Lang.Object>(fnResult); }
        public Java.Lang.Object Result => m_oResult.Value;
    }

    public class AuthenticatorException : Java.Lang.Exception
    {
        public AuthenticatorException(string szMessage) : base(szMessage) { }
    }

    public class AccountAuthenticatorResponse : Java.Lang.Object, IParcelable { }

    /// <summary>An app's account authenticator, bound by the account manager through its service.</summary>
    public abstract class AbstractAccountAuthenticator : Java.Lang.Object
    {
        private class AuthenticatorBinder : Binder
        {
            public AuthenticatorBinder(AbstractAccountAuthenticator o) { Authenticator = o; }
            public AbstractAccountAuthenticator Authenticator { get; }
        }
        protected AbstractAccountAuthenticator(Context oContext) { IBinder = new AuthenticatorBinder(this); }
        public IBinder IBinder { get; }
        internal static AbstractAccountAuthenticator FromBinder(IBinder o) => (o as AuthenticatorBinder)?.Authenticator;

        public abstract Bundle AddAccount(AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options);
        public abstract Bundle ConfirmCredentials(AccountAuthenticatorResponse response, Account account, Bundle options);
        public abstract Bundle EditProperties(AccountAuthenticatorResponse response, string accountType);
        public abstract Bundle GetAuthToken(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);
        public abstract string GetAuthTokenLabel(string authTokenType);
        public abstract Bundle HasFeatures(AccountAuthenticatorResponse response, Account account, string[] features);
        public abstract Bundle UpdateCredentials(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);
    }

    /// <summary>
    /// Accounts and their passwords, kept as Android keeps them across restarts (in the data
    /// folder, system/accounts.txt: type, name and password a line, tab-separated); auth tokens
    /// are kept in memory for the life of the process.
    /// </summary>
    public class AccountManager : Java.Lang.Object
    {
        private static readonly Lazy<AccountManager> g_oThis = new Lazy<AccountManager>(() => new AccountManager());
        private readonly List<Account> m_aAccounts = new List<Account>();
        private readonly Dictionary<string, string> m_aPasswords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_aTokens = new Dictionary<string, string>();
        private readonly string m_szFile = System.IO.Path.Combine(Android.OS.Environment.Folder("system").AbsolutePath, "accounts.txt");

        private AccountManager()
        {
            if (!System.IO.File.Exists(m_szFile)) return;
            foreach (string[] a in System.IO.File.ReadAllLines(m_szFile).Select(sz => sz.Split('\t')).Where(a => a.Length == 3))
            {
                Account oAccount = new Account(a[1], a[0]);
                m_aAccounts.Add(oAccount);
                m_aPasswords[Key(oAccount)] = a[2];
            }
        }

        private void Save() => System.IO.File.WriteAllLines(m_szFile, m_aAccounts.Select(o => o.Type + "\t" + o.Name + "\t" + GetPassword(o)));

        public static AccountManager Get(Context oContext) => g_oThis.Value;

        private static string Key(Account oAccount) => oAccount.Type + "/" + oAccount.Name;

        public Account[] GetAccountsByType(string szType)
        {
            lock (m_aAccounts) return m_aAccounts.Where(o => o.Type == szType).ToArray();
        }

        public bool AddAccountExplicitly(Account oAccount, string szPassword, Bundle oUserData)
        {
            lock (m_aAccounts)
            {
                if (m_aAccounts.Any(o => Key(o) == Key(oAccount))) return false;
                // The user data is not kept. Android stores it with the account.
                m_aAccounts.Add(oAccount);
                m_aPasswords[Key(oAccount)] = szPassword;
                Save();
                return true;
            }
        }

        public void SetPassword(Account oAccount, string szPassword)
        {
            lock (m_aAccounts) { m_aPasswords[Key(oAccount)] = szPassword; Save(); }
        }

        public string GetPassword(Account oAccount)
        {
            lock (m_aAccounts) return m_aPasswords.TryGetValue(Key(oAccount), out string sz) ? sz : null;
        }

        public bool RemoveAccountExplicitly(Account oAccount)
        {
            lock (m_aAccounts)
            {
                m_aPasswords.Remove(Key(oAccount));
                foreach (string szKey in m_aTokens.Keys.Where(sz => sz.StartsWith(Key(oAccount) + "/")).ToList()) m_aTokens.Remove(szKey);
                bool bRemoved = m_aAccounts.RemoveAll(o => Key(o) == Key(oAccount)) > 0;
                Save();
                return bRemoved;
            }
        }

        public void SetAuthToken(Account oAccount, string szAuthTokenType, string szAuthToken)
        {
            lock (m_aAccounts) m_aTokens[Key(oAccount) + "/" + szAuthTokenType] = szAuthToken;
        }

        /// <summary>
        /// A cached token, else the app's authenticator is asked (the service that answers
        /// "android.accounts.AccountAuthenticator"); a token it returns is cached. Without an
        /// authenticator, reading the result throws AuthenticatorException.
        /// </summary>
        public IAccountManagerFuture GetAuthToken(Account oAccount, string szAuthTokenType, Bundle oOptions, Android.App.Activity oActivity, IAccountManagerCallback oCallback, Handler oHandler)
        {
            // The callback and handler are ignored, so nothing is called back. The work runs only
            // when Result is read, where Android starts it at once and calls back on the handler.
            return new AccountManagerFuture(() =>
            {
                string szKey = Key(oAccount) + "/" + szAuthTokenType;
                lock (m_aAccounts)
                {
                    if (m_aTokens.TryGetValue(szKey, out string szToken))
                    {
                        Bundle oCached = new Bundle();
                        oCached.PutString("authAccount", oAccount.Name);
                        oCached.PutString("accountType", oAccount.Type);
                        oCached.PutString("authtoken", szToken);
                        return oCached;
                    }
                }
                AbstractAccountAuthenticator oAuthenticator = FindAuthenticator() ?? throw new AuthenticatorException("bind failure");
                Bundle oResult = oAuthenticator.GetAuthToken(new AccountAuthenticatorResponse(), oAccount, szAuthTokenType, oOptions ?? new Bundle());
                string szNew = oResult?.GetString("authtoken");
                if (!string.IsNullOrEmpty(szNew)) lock (m_aAccounts) m_aTokens[szKey] = szNew;
                return oResult;
            });
        }

        private static AbstractAccountAuthenticator FindAuthenticator()
        {
            Type oService = AppDomain.CurrentDomain.GetAssemblies().Where(o => !o.IsDynamic).SelectMany(o => { try { return o.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => !t.IsAbstract && typeof(Android.App.Service).IsAssignableFrom(t)
                    && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(a => a.Actions.Contains("android.accounts.AccountAuthenticator")));
            if (oService == null) return null;
            var oInstance = (Android.App.Service)Activator.CreateInstance(oService);
            return AbstractAccountAuthenticator.FromBinder(oInstance.OnBind(new Intent("android.accounts.AccountAuthenticator")));
        }

        public void InvalidateAuthToken(string szAccountType, string szAuthToken)
        {
            lock (m_aAccounts)
            {
                foreach (string szKey in m_aTokens.Where(o => o.Value == szAuthToken && o.Key.StartsWith(szAccountType + "/")).Select(o => o.Key).ToList()) m_aTokens.Remove(szKey);
            }
        }
    }
}
