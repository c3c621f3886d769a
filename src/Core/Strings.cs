using System;
using System.Globalization;
using System.Resources;

namespace Quarivio.Core.Strings
{
    /// <summary>
    /// The localised string table: Quarivio.Strings resources in the program assembly (or its
    /// satellite assemblies), looked up for the current UI culture. A key the table does not hold,
    /// or no table at all, yields the caller's fallback text.
    /// </summary>
    internal static class Strings
    {
        private static readonly ResourceManager Table =
            new ResourceManager("Quarivio.Strings", typeof(Strings).Assembly);

        internal static string Get(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key)) return fallback;
            try
            {
                string value = Table.GetString(key, CultureInfo.CurrentUICulture);
                return string.IsNullOrEmpty(value) ? fallback : value;
            }
            catch (MissingManifestResourceException)
            {
                return fallback;
            }
            catch (MissingSatelliteAssemblyException)
            {
                return fallback;
            }
        }
    }
}
