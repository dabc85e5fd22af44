/*
 * Schedules local notifications with AlarmManager. A notification is built up front and placed
 * inside a broadcast intent for AlarmReceiver, and an alarm fires that broadcast after the
 * requested delay. Each tag is mapped to a fixed PendingIntent request code, which lets
 * CancelNotification rebuild a matching intent to remove the alarm. The notification channel is
 * created lazily on the first schedule if Initialize was not called. ReceiveNotification raises
 * NotificationReceived so shared code can react to a delivered notification.
 */
using System;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Java.Lang;
using PointManVS.Droid.util;
using PointManVS.ui;
using PointManVS.utils;
using NotificationManager = Android.App.NotificationManager;

[assembly: Xamarin.Forms.Dependency(typeof(PointManVS.Droid.ui.OSNotificationManagerDroid))]

namespace PointManVS.Droid.ui
{
	public class OSNotificationManagerDroid : OSNotificationManager
	{
        /// <summary>
        /// The same channel id is used both when creating the channel and when building each
        /// notification, so on API 26+ notifications are posted to that channel.
        /// </summary>
        protected const string CHANNEL_ID = "default";
        protected const string CHANNEL_NAME = "Default";
        protected const string CHANNEL_DESCRIPTION = "The default channel for notifications.";

        #region Constants
        /// <summary>
        /// TAG, TITLE and MESSAGE go on the activity intent opened by a tap, while MESSAGE_ID, TAG
        /// and NOTIFICATION go on the alarm broadcast.
        /// </summary>
        public const string TITLE_KEY = "title";
        public const string MESSAGE_KEY = "message";
        public const string TAG_KEY = "tag";
        public const string NOTIFICATION_KEY = "notification";
        public const string MESSAGE_ID = "id";
        #endregion

        #region Member Variables
        /// <summary>
        /// Becomes true only after CreateNotificationChannel finishes without an exception.
        /// </summary>
        protected bool m_bInitialized;
        /// <summary>
        /// Maps tag to request code; both the content intent and the alarm intent use it, and
        /// cancelling depends on getting the same code back.
        /// </summary>
        protected ListHash<int> m_aRequestCodes = new ListHash<int>();
        /// <summary>
        /// Starts at -1 so the first scheduled notification gets id 0.
        /// </summary>
        protected int m_nMessageId = -1;
        public NotificationManager m_oManager;
        #endregion

        #region Initialization
        public OSNotificationManagerDroid()
        {
            try
            {
                // Initialize the request code list
                m_aRequestCodes.put("LicenseNotification", 1);
            }
            catch (System.Exception oException)
            {
                App.e("OSNotificationManagerDroid.OSNotificationManagerDroid", oException);
            }
        }

        public void Initialize()
        {
            try
            {
                CreateNotificationChannel();
            }
            catch (System.Exception oException)
            {
                App.e("OSNotificationManagerDroid.Initialize", oException);
            }
        }

        #endregion

        #region OSNotificationManager implementation
        public event EventHandler NotificationReceived;

        /// <summary>
        /// Delay example: nSeconds 60 with 5,000,000 ms since boot gives a trigger time of
        /// 5,060,000 ms. Returns the new id, or -1 if anything throws.
        /// </summary>
        public int ScheduleNotification(long nSeconds, string szTag, string szTitle, string szMessage)
        {
            try
            {
                if (!m_bInitialized)
                {
                    CreateNotificationChannel();
                }

                // Incremented before any step that can fail, so an id is used up even when
                // scheduling later throws.
                m_nMessageId++;

                App.get();

                // Get the current MainActivity instance
                MainActivity oCurrentActivity = MainActivity.get();

                // Create the target intent
                Intent oIntent = new Intent(oCurrentActivity, typeof(MainActivity));
                oIntent.PutExtra(TAG_KEY, szTag);
                oIntent.PutExtra(TITLE_KEY, szTitle);
                oIntent.PutExtra(MESSAGE_KEY, szMessage);
                // OneShot lets the tap intent be sent only once.
                PendingIntent oPendingIntent = PendingIntent.GetActivity(oCurrentActivity, m_aRequestCodes.get(szTag),
                                                                         oIntent, PendingIntentFlags.OneShot);

                // Create the notification object
                Notification oNotification = new NotificationCompat.Builder(MainActivity.get(), CHANNEL_ID)
                            .SetContentIntent(oPendingIntent)
                            .SetContentTitle(szTitle)
                            .SetContentText(szMessage)
                            .SetLargeIcon(BitmapFactory.DecodeResource(MainActivity.get().Resources, Resource.Drawable.icon))
                            .SetSmallIcon(Resource.Drawable.tt_logo)
                            .SetDefaults((int) (NotificationDefaults.Sound | NotificationDefaults.Vibrate))
                            .SetColor((int) Color.ParseColor("#0A395F"))
                            .SetAutoCancel(true)
                            .Build();

                // Create the alarm manager
                AlarmManager oAlarmManager = (AlarmManager)oCurrentActivity.GetSystemService(Context.AlarmService);

                // Create the pending intent for the alarm
                PendingIntent oAlarmIntent = CreateAlarmIntent(szTag, m_nMessageId, oNotification);
                // SystemClock.ElapsedRealtime is in milliseconds, so the delay is converted before
                // the two are added.
                nSeconds *= 1000;

                // Add the time elapsed since boot
                long nElapsedTime = SystemClock.ElapsedRealtime();
                nSeconds += nElapsedTime;

                // Create the alarm
                oAlarmManager.Set(AlarmType.ElapsedRealtimeWakeup, nSeconds, oAlarmIntent);
                return m_nMessageId;
            }
            catch (System.Exception oException)
            {
                App.e("OSNotificationManagerDroid.ScheduleNotification", oException);
            }

            return -1;
        }

        /// <summary>
        /// Android matches PendingIntents by request code and intent target but not by extras. A
        /// rebuilt intent with a null notification therefore still matches, and it cancels the
        /// tag's alarm whatever id it was scheduled with.
        /// </summary>
        public void CancelNotification(string szTag)
        {
            try
            {
                // Create the alarm manager
                AlarmManager oAlarmManager = (AlarmManager)MainActivity.get().GetSystemService(Context.AlarmService);

                // Create the pending intent for the alarm
                PendingIntent oAlarmIntent = CreateAlarmIntent(szTag, m_nMessageId, null);
                oAlarmManager.Cancel(oAlarmIntent);
            }
            catch (System.Exception oException)
            {
                App.e("OSNotificationManagerDroid.CancelNotification", oException);
            }
        }

        public void ReceiveNotification(string szTitle, string szMessage)
        {
            var args = new NotificationEventArgs
            {
                Title = szTitle,
                Message = szMessage,
            };

            var handler = NotificationReceived;
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot cause a null reference. Subscribers receive a null sender.
            handler?.Invoke(null, args);
        }

        public bool GetIsInitialized()
        {
            return m_bInitialized;
        }
        #endregion

        protected void CreateNotificationChannel()
        {
            try
            {
                // Get the notification manager
                m_oManager = (NotificationManager)MainActivity.get().GetSystemService(NOTIFICATION_KEY);

                // Check the device OS version
                if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
                {
                    // Android 8 or greater

                    // Convert the channel name from a string to a Java.Lang.String
                    Java.Lang.String szChannelName = new Java.Lang.String(CHANNEL_NAME);

                    // Create the notification channel and set the description
                    NotificationChannel oChannel = new NotificationChannel(CHANNEL_ID, szChannelName, NotificationImportance.Default);
                    oChannel.Description = CHANNEL_DESCRIPTION;

                    // Create the channel
                    m_oManager.CreateNotificationChannel(oChannel);
                }
                m_bInitialized = true;
            }
            catch (System.Exception oException)
            {
                App.e("OSNotificationManagerDroid.CreateNotificationChannel", oException);
            }
        }

        /// <summary>
        /// UpdateCurrent replaces the extras of an existing matching PendingIntent, so the tag's
        /// alarm carries the latest notification and id. Returns null on failure.
        /// </summary>
        private PendingIntent CreateAlarmIntent(string szTag, int nId, Notification oNotification)
        {
            try
            {
                // Create alarm broadcast intent
                MainActivity oCurrentActivity = MainActivity.get();
                Intent oIntent = new Intent(oCurrentActivity, typeof(AlarmReceiver));
                oIntent.PutExtra(MESSAGE_ID, nId);
                oIntent.PutExtra(TAG_KEY, szTag);
                oIntent.PutExtra(NOTIFICATION_KEY, oNotification);

                // Create then return the pending intent
                PendingIntent oPendingIntent = PendingIntent.GetBroadcast(oCurrentActivity,
                                                                          m_aRequestCodes.get(szTag), oIntent,
                                                                          PendingIntentFlags.UpdateCurrent);
                return oPendingIntent;
            }
            catch (System.Exception oException)
            {
                App.e("OSNotificationManagerDriod.CreateAlarmIntent", oException);
            }
            return null;
        }
	}

}
