using System;
namespace PointManVS.ui
{
    /// <summary>
    /// class NotificationEventArgs
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }
    }
}
