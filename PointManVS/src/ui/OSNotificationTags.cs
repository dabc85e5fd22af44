/*
 * Holds the constant tag string that identifies license notifications.
 */
namespace PointManVS.ui
{
    public class OSNotificationTags
    {
        public const string LICENSE_NOTIFICATION_TAG = "LicenseNotification";
    }
}
