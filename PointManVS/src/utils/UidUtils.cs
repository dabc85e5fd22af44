using System;

namespace PointManVS.utils
{
    /// <summary>
    /// Identifiers: the device's own, and new ones for server records and local files.
    /// </summary>
    public static class UidUtils
    {
        /// <summary>
        /// The device id when the device gives none, or an all-zero one
        /// </summary>
        public const string ZERO_UID = "00000000-0000-4000-a000-000000000000";

        /// <summary>
        /// The device's Android ID, stable for this app on this device, in the form of a version 4
        /// GUID: its last 30 digits (left-padded with zeros) with the version digit 4 and the
        /// variant digit a put in. A missing Android ID gives ZERO_UID, as an all-zero one does.
        /// </summary>
        public static string deviceUid()
        {
            string szID = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

            if (string.IsNullOrEmpty(szID))
            {
                return ZERO_UID;
            }

            szID = szID.ToLowerInvariant().PadLeft(30, '0');
            szID = szID.Substring(szID.Length - 30);

            return szID.Substring(0, 8) + "-" + szID.Substring(8, 4) + "-4" + szID.Substring(12, 3) + "-a" + szID.Substring(15, 3) + "-" + szID.Substring(18, 12);
        }

        /// <summary>
        /// A new GUID in its dashed form, e.g. 0f8fad5b-d9cb-469f-a165-70867728950e
        /// </summary>
        public static string globalUid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A new GUID as 32 hex digits without dashes, usable in file names
        /// </summary>
        public static string localUid()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Whether the text is a GUID in its dashed form
        /// </summary>
        public static bool isUuid(string szID)
        {
            Guid oGuid;

            return Guid.TryParseExact(szID, "D", out oGuid);
        }
    }
}
