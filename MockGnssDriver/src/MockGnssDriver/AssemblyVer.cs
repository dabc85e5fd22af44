using System;

namespace MockGnssDriver
{
    /// <summary>
    /// Version Attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    internal class VersionAttribute : Attribute
    {
        /// <summary>
        /// Version attribute which holds version.
        /// </summary>
        /// <param name="version"> Version value. </param>
        public VersionAttribute(string version)
        {
            // Only null is rejected. An empty string is accepted and stored as the version.
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            this.Version = version;
        }

        /// <summary>
        /// Gets getter/setter for Version.
        /// </summary>
        public string Version { get; private set; }
    }

    /// <summary>
    /// Company, Product, Copyright, Assembly Version and File Version
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// Const values are compiled into every assembly that reads them, so callers pick up a
        /// change only after rebuilding.
        /// </summary>
        internal const string CompanyName = @"Brimeto Inc.";
        internal const string Product = @"Brimeto Precision SDK";
        internal const string Copyright = @"Copyright (c) 2020, Brimeto Inc.";
        /// <summary>
        /// The assembly and file versions hold identical strings and should change together.
        /// </summary>
        internal const string AssemblyVersion = @"2020.2.14.20939";
        internal const string FileVersion = @"2020.2.14.20939";
    }
}
