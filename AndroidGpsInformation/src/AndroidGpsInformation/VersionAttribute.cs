/*
 * Declares an assembly-level attribute that carries one version string and is allowed once per
 * assembly; the constructor rejects null, and the private setter keeps the value fixed after
 * construction.
 */
namespace AndroidGpsInformation
{
    using System;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    internal class VersionAttribute : Attribute
    {
        private string version;

        public VersionAttribute(string version)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }
            this.Version = version;
        }

        public string Version
        {
            get
            {
                return this.version;
            }
            private set
            {
                this.version = value;
            }
        }
    }
}
