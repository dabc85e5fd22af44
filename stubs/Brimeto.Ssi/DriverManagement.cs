// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): the driver management of the
// Android SDK (Brimeto.Ssi.DriverManagement.Android). It finds the drivers of the loaded assemblies
// by their [SensorDriver] attribute (loading the app's assemblies first) and creates one through its non-public constructor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brimeto.Ssi.DriverCommon;

namespace Brimeto.Ssi.DriverManagement.Android
{
    public static class DriverManager
    {
        /// <summary>
        /// Lists the information of every driver in the loaded assemblies, without creating the
        /// drivers.
        /// </summary>
        public static IEnumerable<IDriverInformation> ListDrivers()
        {
            return FindDriverTypes().Select(t => t.Value);
        }

        /// <summary>
        /// Creates the driver whose information has the given unique id.
        /// </summary>
        /// <exception cref="ArgumentException">No loaded driver has that id.</exception>
        public static DriverBase CreateDriver(Guid uniqueId, IApplicationLicense license)
        {
            foreach (KeyValuePair<Type, IDriverInformation> driver in FindDriverTypes())
            {
                if (driver.Value.UniqueId == uniqueId)
                {
                    return (DriverBase)Activator.CreateInstance(driver.Key,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new object[] { license }, null);
                }
            }

            throw new ArgumentException("No driver found with the id " + uniqueId + ".", nameof(uniqueId));
        }

        private static IEnumerable<KeyValuePair<Type, IDriverInformation>> FindDriverTypes()
        {
            LoadAppAssemblies();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // The types that could be loaded are still searched.
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (Type type in types)
                {
                    SensorDriverAttribute attribute = type.GetCustomAttribute<SensorDriverAttribute>(false);
                    if (attribute != null)
                    {
                        yield return new KeyValuePair<Type, IDriverInformation>(type,
                            (IDriverInformation)Activator.CreateInstance(attribute.DriverInformationType));
                    }
                }
            }
        }

        /// <summary>
        /// The drivers ship as assemblies beside the app: those not loaded yet are loaded, so that
        /// their drivers can be found.
        /// </summary>
        private static void LoadAppAssemblies()
        {
            HashSet<string> loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(path);
                    if (!loaded.Contains(name.Name))
                        Assembly.Load(name);
                }
                catch (Exception)
                {
                    // Not a managed assembly, or one that can't be loaded here: it holds no driver.
                }
            }
        }
    }
}
