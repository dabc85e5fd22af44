namespace PointManVS
{
    /// <summary>
    /// The way a page is held, from its last measured size.
    /// </summary>
    public enum PageOrientation
    {
        Portrait,
        Landscape
    }
}
