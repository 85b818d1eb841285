using System.Collections.Generic;
using System.Configuration;

namespace PerceptionInstaller
{
    internal static class DownloadPlan
    {
        // The CDN's base address comes from App.config, so a release can point it at its bucket
        // without a rebuild.
        private static readonly string CdnBaseAddress = ConfigurationManager.AppSettings["CdnBaseAddress"];

        internal static readonly DownloadItem Net = Item(".NET 8 桌面运行库", "windowsdesktop-runtime-8-win-x64.exe", 0, null);

        internal static readonly DownloadItem WebView2 = Item("WebView2 运行库", "MicrosoftEdgeWebView2RuntimeInstallerX64.exe", 0, null);

        // The same package that the offline build embeds, so ExtractClient checks its copy against
        // these figures.
        internal static readonly DownloadItem Client = Item("知觉涌现", "Perception.Client.msi",
            114200576, "D5F370D0D8482A0E2254D9E95B417C868B5AE95DD3D3E043C43AC6B3294B40D6");

        private static DownloadItem Item(string name, string fileName, long size, string sha256)
        {
            return new DownloadItem(name, fileName, CdnBaseAddress + fileName, size, sha256);
        }

        /// <summary>
        /// The missing runtimes come first, so they are in place before the client that needs them.
        /// </summary>
        internal static List<DownloadItem> Create(bool hasDotNet8, bool hasWebView2, bool includeClient)
        {
            List<DownloadItem> items = new List<DownloadItem>();
            if (!hasDotNet8)
            {
                items.Add(Net);
            }
            if (!hasWebView2)
            {
                items.Add(WebView2);
            }
            if (includeClient)
            {
                items.Add(Client);
            }
            return items;
        }
    }
}
