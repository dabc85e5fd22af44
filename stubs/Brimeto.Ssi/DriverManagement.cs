// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): the driver management of the
// Android SDK (Brimeto.Ssi.DriverManagement.Android). It finds the drivers of the loaded assemblies
// by their [SensorDriver] attribute and creates one through its non-public constructor.
using System;
using System.Collections.Generic;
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
    }
}
