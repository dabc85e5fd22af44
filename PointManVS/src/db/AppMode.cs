namespace PointManVS.db
{
    /// <summary>
    /// App modes for licence testing, numbered after AppSettings.APP_MODE_PROD, QA and DEV
    /// (0..2). The mode switch on the login pages only cycles 0..2, so these are never set
    /// there.
    /// </summary>
    public static class AppMode
    {
        public const int APP_MODE_TEST = 3;
        public const int APP_MODE_MARKETING = 4;
    }
}
