/*
 * Works out the application version once, when the static Current property is initialized, and
 * pairs it with the supported firmware range, which is currently "0.1.0" at both ends.
 */
using System.Reflection;

namespace SkySwitchPro.Models
{
    public static class AppVersion
    {
        private static string ResolveVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // A build suffix after '+' is cut off, so "1.2.3+abc" becomes "1.2.3". With no
                // informational version, the assembly version's first three parts are used, or
                // "0.0.0" if there is none.
                var plusIndex = informational.IndexOf('+');
                return plusIndex >= 0 ? informational[..plusIndex] : informational;
            }
            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        public static string Current { get; } = ResolveVersion();
        public static string MinSupportedFirmwareVersion { get; } = "0.1.0";
        public static string MaxSupportedFirmwareVersion { get; } = "0.1.0";
    }
}
