// Stand-in for Mono.Android's Android.App (Activity, Application, fragments, alarms, notifications)
// and the support library's Android.Support.V4.App.NotificationCompat. Plain behaviour: an activity
// is driven through its lifecycle by the host (Perform*); permission requests are answered
// "granted" on the main looper; alarms fire their broadcast at their time. An activity started for
// a result is recorded as StartActivity's are (Intent.StartedIntents); one that no installed app
// takes (the Brimeto login) fails with ActivityNotFoundException, as on a phone without that app,
// and the host gives back the result of one that is taken (PerformActivityResult).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }
    public enum AlarmType { ElapsedRealtimeWakeup = 2 }
    [Flags] public enum NotificationDefaults { Sound = 1, Vibrate = 2 }
    public enum NotificationImportance { Default = 3 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x8000000, OneShot = 0x40000000 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    /// <summary>The application object; Application.Context is the process's application context.</summary>
    public class Application : ContextWrapper
    {
        private static readonly Application g_oThis = new Application();
        public static Android.Content.Context Context => g_oThis;
        public override Android.Content.Context ApplicationContext => this;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string szName) { Name = szName; }
        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }

    public abstract class Service : ContextWrapper
    {
        public abstract IBinder OnBind(Intent intent);
    }

    public class Activity : ContextWrapper
    {
        public Activity() { Window = new Android.Views.Window(this); FragmentManager = new FragmentManager(this); }

        public Android.Views.Window Window { get; }
        /// <summary>The intent that started the activity: the launcher's, without extras.</summary>
        public Intent Intent { get; set; } = new Intent("android.intent.action.MAIN");
        public FragmentManager FragmentManager { get; }
        public bool IsFinishing { get; private set; }
        public Android.Views.IWindowManager WindowManager { get; } = new Android.Views.WindowManager();
        public Result ResultCode { get; private set; } = Result.Canceled;
        public Intent ResultData { get; private set; }
        public void SetResult(Result eResultCode) => SetResult(eResultCode, null);
        public void SetResult(Result eResultCode, Intent oData) { ResultCode = eResultCode; ResultData = oData; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>The host's lifecycle calls, in Android's order (create, start, resume; pause, stop, restart).</summary>
        public void PerformCreate(Bundle oSavedState) => OnCreate(oSavedState);
        public void PerformStart() => OnStart();
        public void PerformRestart() { OnRestart(); OnStart(); }
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
        public void PerformDestroy() => OnDestroy();
        public void PerformNewIntent(Intent oIntent) { Intent = oIntent; OnNewIntent(oIntent); }
        /// <summary>The result of an activity started for a result, as the other app returns it.</summary>
        public void PerformActivityResult(int nRequestCode, Result eResultCode, Intent oData) => OnActivityResult(nRequestCode, eResultCode, oData);

        public void RequestPermissions(string[] aPermissions, int nRequestCode)
        {
            Permission[] aResults = aPermissions.Select(CheckSelfPermission).ToArray();
            Looper.MainLooper.Post(() => OnRequestPermissionsResult(nRequestCode, aPermissions, aResults));
        }
        public bool ShouldShowRequestPermissionRationale(string szPermission) => false;
        /// <summary>Hands the intent on as StartActivity does; its result comes back through OnActivityResult.</summary>
        public virtual void StartActivityForResult(Intent oIntent, int nRequestCode) => Intent.Start(oIntent, nRequestCode);
        public void Finish() => IsFinishing = true;
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public string Tag { get; internal set; }
        public int ContainerId { get; internal set; }
        public Android.Views.View View { get; internal set; }
        public Android.Content.Res.Resources Resources => Activity?.Resources;
        public virtual Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnResume() { }
        public virtual void OnPause() { }
    }

    /// <summary>The activity's fragments: an added one gets its view (in the content view) and is resumed; a removed one is paused.</summary>
    public class FragmentManager : Java.Lang.Object
    {
        private readonly Activity m_oActivity;
        internal FragmentManager(Activity oActivity) { m_oActivity = oActivity; }
        internal void Attach(Fragment oFragment)
        {
            oFragment.Activity = m_oActivity;
            var oContent = (Android.Views.ViewGroup)m_oActivity.Window.DecorView;
            oFragment.View = oFragment.OnCreateView(new Android.Views.LayoutInflater(m_oActivity), oContent, null);
            if (oFragment.View != null) oContent.AddView(oFragment.View);
            m_aFragments.Add(oFragment);
            oFragment.OnResume();
        }
        internal void Detach(Fragment oFragment)
        {
            if (!m_aFragments.Remove(oFragment)) return;
            oFragment.OnPause();
            if (oFragment.View != null) ((Android.Views.ViewGroup)m_oActivity.Window.DecorView).RemoveView(oFragment.View);
        }
        internal readonly List<Fragment> m_aFragments = new List<Fragment>();
        public IList<Fragment> Fragments { get { lock (m_aFragments) return m_aFragments.ToList(); } }
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
    }

    /// <summary>Fragment operations, applied together on Commit.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager m_oManager;
        private readonly List<Action> m_aOps = new List<Action>();
        internal FragmentTransaction(FragmentManager oManager) { m_oManager = oManager; }
        public FragmentTransaction Add(int nContainerViewId, Fragment oFragment, string szTag)
        {
            m_aOps.Add(() => { oFragment.ContainerId = nContainerViewId; oFragment.Tag = szTag; m_oManager.Attach(oFragment); });
            return this;
        }
        public FragmentTransaction Remove(Fragment oFragment) { m_aOps.Add(() => m_oManager.Detach(oFragment)); return this; }
        public FragmentTransaction Detach(Fragment oFragment) { m_aOps.Add(() => m_oManager.Detach(oFragment)); return this; }
        public int Commit()
        {
            lock (m_oManager.m_aFragments) m_aOps.ForEach(o => o());
            return 0;
        }
    }

    public class Notification : Java.Lang.Object, IParcelable
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public Bitmap LargeIcon { get; internal set; }
        public int SmallIcon { get; internal set; }
        public int Defaults { get; internal set; }
        public int Color { get; internal set; }
        public bool AutoCancel { get; internal set; }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string szId, Java.Lang.ICharSequence oName, NotificationImportance eImportance) { Id = szId; Name = oName?.ToString(); Importance = eImportance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    /// <summary>Keeps the channels and the notifications posted.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> m_aChannels = new Dictionary<string, NotificationChannel>();
        private readonly Dictionary<int, Notification> m_aActive = new Dictionary<int, Notification>();
        public void CreateNotificationChannel(NotificationChannel oChannel) { lock (m_aChannels) m_aChannels[oChannel.Id] = oChannel; }
        public void Notify(int nId, Notification oNotification) { lock (m_aActive) m_aActive[nId] = oNotification; }
        public void Cancel(int nId) { lock (m_aActive) m_aActive.Remove(nId); }
        public IReadOnlyDictionary<int, Notification> ActiveNotifications { get { lock (m_aActive) return new Dictionary<int, Notification>(m_aActive); } }
    }

    public class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Context oContext, int nRequestCode, Intent oIntent, bool bBroadcast) { Context = oContext; RequestCode = nRequestCode; Intent = oIntent; IsBroadcast = bBroadcast; }
        public Context Context { get; }
        public int RequestCode { get; }
        public Intent Intent { get; }
        public bool IsBroadcast { get; }
        public static PendingIntent GetActivity(Context oContext, int nRequestCode, Intent oIntent, PendingIntentFlags eFlags) => new PendingIntent(oContext, nRequestCode, oIntent, false);
        public static PendingIntent GetBroadcast(Context oContext, int nRequestCode, Intent oIntent, PendingIntentFlags eFlags) => new PendingIntent(oContext, nRequestCode, oIntent, true);
        /// <summary>Android's identity of pending intents: request code and the intent's action and target.</summary>
        internal bool SameAs(PendingIntent o) => o.RequestCode == RequestCode && o.IsBroadcast == IsBroadcast && o.Intent.Action == Intent.Action && o.Intent.Component == Intent.Component;
        /// <summary>A broadcast goes to a new instance of its receiver class, on the main looper.</summary>
        public void Send()
        {
            if (IsBroadcast && Intent.Component != null && typeof(BroadcastReceiver).IsAssignableFrom(Intent.Component))
            {
                Looper.MainLooper.Post(() => ((BroadcastReceiver)Activator.CreateInstance(Intent.Component)).OnReceive(Context, Intent));
            }
            else
            {
                Context.SendBroadcast(Intent);
            }
        }
    }

    /// <summary>Alarms on the elapsed-realtime clock; each sends its pending intent at its time.</summary>
    public class AlarmManager : Java.Lang.Object
    {
        private readonly List<(PendingIntent, Timer)> m_aAlarms = new List<(PendingIntent, Timer)>();
        public void Set(AlarmType eType, long nTriggerAtMillis, PendingIntent oOperation)
        {
            Cancel(oOperation);
            long nDelay = Math.Max(0, nTriggerAtMillis - SystemClock.ElapsedRealtime());
            lock (m_aAlarms)
            {
                Timer oTimer = null;
                oTimer = new Timer(_ => { lock (m_aAlarms) m_aAlarms.RemoveAll(o => o.Item2 == oTimer); oOperation.Send(); });
                m_aAlarms.Add((oOperation, oTimer));
                oTimer.Change(nDelay, Timeout.Infinite);
            }
        }
        public void Cancel(PendingIntent oOperation)
        {
            lock (m_aAlarms)
            {
                foreach (var o in m_aAlarms.Where(o => o.Item1.SameAs(oOperation)).ToList()) { o.Item2.Dispose(); m_aAlarms.Remove(o); }
            }
        }
    }
}

namespace Android.Support.V4.App
{
    using Android.App;

    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Notification m_o = new Notification();
            public Builder(Context oContext, string szChannelId) { m_o.ChannelId = szChannelId; }
            public Builder SetContentIntent(PendingIntent o) { m_o.ContentIntent = o; return this; }
            public Builder SetContentTitle(string sz) { m_o.Title = sz; return this; }
            public Builder SetContentText(string sz) { m_o.Text = sz; return this; }
            public Builder SetLargeIcon(Bitmap o) { m_o.LargeIcon = o; return this; }
            public Builder SetSmallIcon(int n) { m_o.SmallIcon = n; return this; }
            public Builder SetDefaults(int n) { m_o.Defaults = n; return this; }
            public Builder SetColor(int n) { m_o.Color = n; return this; }
            public Builder SetAutoCancel(bool b) { m_o.AutoCancel = b; return this; }
            public Notification Build() => m_o;
        }
    }
}
