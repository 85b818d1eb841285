using System;
using System.Linq;
using Microsoft.Win32;

namespace PerceptionInstaller
{
    /// <summary>
    /// Reads the registry points that Microsoft documents for detecting each runtime, from the
    /// 64-bit view as InstallationLocation does.
    /// </summary>
    internal static class RuntimeDetection
    {
        private const string WebView2Client = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        internal static bool HasDotNet8()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App"))
            {
                return key != null && key.GetValueNames().Any(name => name.StartsWith("8.", StringComparison.Ordinal));
            }
        }

        internal static bool HasWebView2()
        {
            // A machine-wide install registers under WOW6432Node, a per-user one under HKCU.
            return HasVersion(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\" + WebView2Client)
                || HasVersion(RegistryHive.CurrentUser, @"Software\" + WebView2Client);
        }

        private static bool HasVersion(RegistryHive hive, string path)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(path))
            {
                string version = key == null ? null : key.GetValue("pv") as string;
                // An uninstalled runtime can leave the key behind with an empty or 0.0.0.0 version.
                return !string.IsNullOrEmpty(version) && version != "0.0.0.0";
            }
        }
    }
}
