namespace AndroidGpsInformation
{
    /// <summary>
    /// Shared product and version metadata constants.
    /// </summary>
    internal static class ProductInfo
    {
        internal const string Company = "Brimeto Inc.";
        internal const string Product = "Brimeto Precision SDK";
        internal const string Copyright = "Copyright (c) 2020, Brimeto Inc.";
        /// <summary>
        /// Kept identical to InformationalVersion.
        /// </summary>
        internal const string FileVersion = "2020.2.14.20939";
        internal const string InformationalVersion = "2020.2.14.20939";
    }
}
