using System;

[assembly: System.Reflection.AssemblyVersion("2020.2.14.20939")]
[assembly: System.Reflection.AssemblyInformationalVersion("2020.2.14.20939")]
[assembly: System.Reflection.AssemblyCopyright("Copyright (c) 2020, Brimeto Inc.")]
[assembly: System.Reflection.AssemblyProduct("Brimeto Precision SDK")]
[assembly: System.Reflection.AssemblyCompany("Brimeto Inc.")]
[assembly: BuildMetadata.AssemblyVersion("2020.2.14.20939")]

namespace BuildMetadata
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    internal class AssemblyVersionAttribute : System.Attribute
    {
        public AssemblyVersionAttribute(string version)
        {
            // A null version is rejected here, so Version is never null after construction, since
            // its setter is private.
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }
            Version = version;
        }

        public string Version { get; private set; }
    }

    internal static class BuildInfo
    {
        internal const string Company = "Brimeto Inc.";
        internal const string Product = "Brimeto Precision SDK";
        internal const string Copyright = "Copyright (c) 2020, Brimeto Inc.";
        internal const string AssemblyVersion = "2020.2.14.20939";
        internal const string FileVersion = "2020.2.14.20939";
    }
}
