namespace PointManVS.db
{
    /// <summary>
    /// Column values for the data-dictionary search reports that ProjectReader builds. COL_NONE
    /// hides a column and leaves it out of the default search; the key column is the first
    /// default search column.
    /// </summary>
    public static class GeoDBOpenHelper
    {
        public const int COL_NONE = 0;
        public const int COL_KEY_SUBTYPE_FORMDATAID = 1;
    }
}
