using System;

namespace PointManVS.ui
{
    /// <summary>
    /// Contract for scheduling, cancelling and receiving local notifications; callers check
    /// GetIsInitialized before scheduling.
    /// </summary>
    public interface OSNotificationManager
    {
        /// <summary>
        /// Raised when a notification arrives, after ReceiveNotification is called.
        /// </summary>
        event EventHandler NotificationReceived;
        void Initialize();
        bool GetIsInitialized();

        /// <summary>
        /// Schedules a notification.
        /// </summary>
        /// <param name="nSeconds">elapsed number of seconds from now</param>
        /// <param name="szTag">unique id to identify the instance of the notification</param>
        /// <param name="szTitle">Title</param>
        /// <param name="szMessage">Body of the message</param>
        int ScheduleNotification(long nSeconds, string szTag, string szTitle, string szMessage);

        /// <summary>
        /// Cancels a notification. If you need to cancel a notification that is yet to be sent.
        /// </summary>
        /// <param name="szTag">Tag of the notification originally passed in ScheduleNotification</param>
        void CancelNotification(string szTag);
        /// <summary>
        /// Entry point for a delivered notification's title and message; raises
        /// NotificationReceived.
        /// </summary>
        void ReceiveNotification(string szTitle, string szMessage);
    }
}
