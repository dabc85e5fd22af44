using System;

using Android.App;
using Android.Content;

using PointManVS.Droid.ui;
using NotificationManager = Android.App.NotificationManager;

namespace PointManVS.Droid.util
{
    /// <summary>
    /// Receives the alarms that OSNotificationManagerDroid schedules and shows the notification
    /// they carry, under the message id of the alarm.
    /// </summary>
    [BroadcastReceiver(Enabled = true)]
    public class AlarmReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context oContext, Intent oIntent)
        {
            try
            {
                int nId = oIntent.GetIntExtra(OSNotificationManagerDroid.MESSAGE_ID, 0);
                Notification oNotification = (Notification)oIntent.GetParcelableExtra(OSNotificationManagerDroid.NOTIFICATION_KEY);
                // The notification service is named by NOTIFICATION_KEY, as in OSNotificationManagerDroid.
                NotificationManager oManager = (NotificationManager)oContext.GetSystemService(OSNotificationManagerDroid.NOTIFICATION_KEY);
                oManager.Notify(nId, oNotification);
            }
            catch (Exception e)
            {
                App.e("AlarmReceiver.OnReceive", e);
            }
        }
    }
}
