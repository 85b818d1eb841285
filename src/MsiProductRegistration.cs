/*
 * Reads Windows Installer registrations for this product family through msi.dll and turns them
 * into Product records. Any state it cannot interpret is refused with an IOException rather than
 * treated as a fresh install. ReadInstalled gathers the preferred code plus every product related
 * through UpgradeCode. SelectInstalled picks the one registration in use when several exist.
 * ResolveDirectory, together with Normalize, reduces a registration to one checked local
 * directory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace PerceptionInstaller
{
    internal static class MsiProductRegistration
    {
        // Windows Installer 产品族的稳定升级码；ProductCode 仍会随版本变化。
        // 它只用于限定已注册产品集合，不能用作用户选择或覆盖安装位置的依据。
        internal const string UpgradeCode = "{73D01D8C-095D-4C1A-BC55-A69DB38B58FE}";

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int MsiQueryProductStateW(string product);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiGetProductInfoW(string product, string property,
            StringBuilder value, ref uint length);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiEnumRelatedProductsW(string upgrade, uint reserved,
            uint index, StringBuilder code);

        internal static Product Read(string code)
        {
            // The code goes straight into the native query, so anything that is not a GUID is
            // rejected first.
            if (!Guid.TryParse(code, out _)) throw new System.IO.IOException("安装产品登记标识无效，未改变安装位置。");
            int state = MsiQueryProductStateW(code);
            // Per MsiQueryProductState, 5 means installed, -1 means unknown to Windows Installer,
            // and 2 means installed for another user; every other state is refused.
            if (state == 2)
                throw new System.IO.IOException("检测到另一用户的产品登记，未改变其安装目录。");
            if (state != -1 && state != 5)
                throw new System.IO.IOException("Windows Installer 存在未完成或异常产品登记（状态 " +
                    state + "），未按全新安装处理。");
            // Name, directory and version are queried only for an installed product; an unknown
            // code yields a record whose Installed is false.
            return new Product
            {
                Code = code,
                State = state,
                Name = state == 5 ? Info(code, "ProductName") : null,
                Directory = state == 5 ? Info(code, "InstallLocation") : null,
                Version = state == 5 ? Info(code, "VersionString") : null
            };
        }

        internal static System.Collections.Generic.List<Product> ReadInstalled(string preferredCode)
        {
            var result = new System.Collections.Generic.List<Product>();
            // The preferred code is read first, so when it is installed it leads the list.
            Product preferred = Read(preferredCode);
            if (preferred.Installed) result.Add(preferred);
            for (uint i = 0; ; i++)
            {
                // 39 characters hold a braced GUID of 38 characters plus the terminating null.
                var builder = new StringBuilder(39);
                uint status = MsiEnumRelatedProductsW(UpgradeCode, 0, i, builder);
                // 259 marks the end of the enumeration; any other non-zero status aborts the whole
                // read.
                if (status == 259) break;
                if (status != 0) throw new System.IO.IOException("无法读取已安装产品族（Windows Installer " + status + "）。");
                string code = builder.ToString();
                // Skipping the preferred code keeps it from appearing twice.
                if (!string.Equals(code, preferredCode, StringComparison.OrdinalIgnoreCase))
                {
                    Product product = Read(code);
                    if (product.Installed) result.Add(product);
                }
            }
            return result;
        }

        /// <summary>
        /// With several registrations, the chosen one must both have a managed directory and carry
        /// the highest version of all, otherwise the method throws. Example: 1.8.100 with a
        /// directory and 1.8.200 without one give a selected 1.8.100 against a highest 1.8.200, so
        /// the call fails.
        /// </summary>
        internal static Product SelectInstalled(System.Collections.Generic.IReadOnlyList<Product> installed, Func<Product, string> managedDirectory)
        {
            if (installed.Count <= 1)
                return System.Linq.Enumerable.SingleOrDefault(installed);
            Product selected = null;
            Version selectedVersion = null;
            foreach (Product product in installed)
            {
                if (!Version.TryParse(product.Version, out Version version))
                    throw new System.IO.IOException("无法确认已有安装登记的版本。");
                if (selectedVersion == null || version > selectedVersion) selectedVersion = version;
                if (!string.IsNullOrWhiteSpace(managedDirectory(product)) &&
                    (selected == null || version > Version.Parse(selected.Version))) selected = product;
            }
            if (selected == null || Version.Parse(selected.Version) != selectedVersion)
                throw new System.IO.IOException("发现多个安装登记，但无法确认正在使用的版本。请保留安装日志。");
            string selectedDirectory = ResolveDirectory(selected, selected.Code, managedDirectory(selected));
            // Every other registration that has a directory must be of a lower version, and its
            // resolved directory may not overlap the selected one.
            foreach (Product other in installed)
            {
                if (ReferenceEquals(other, selected)) continue;
                string otherDirectory = managedDirectory(other);
                if (!string.IsNullOrWhiteSpace(otherDirectory) && Version.Parse(other.Version) == selectedVersion)
                    throw new System.IO.IOException("发现多个相同版本的安装登记，请使用更新版本的官方安装程序。");
                InstallationLocation.RejectOverlap(selectedDirectory, ResolveDirectory(other, other.Code, otherDirectory));
            }
            return selected;
        }

        /// <summary>
        /// The marker directory counts only when the product's code equals markerCode. If both the
        /// Windows Installer location and the marker are present they must name the same folder,
        /// and the installer's value is used.
        /// </summary>
        internal static string ResolveDirectory(Product product, string markerCode, string markerDirectory)
        {
            if (product == null || !product.Installed) return null;
            if (product.Name != "知觉涌现")
                throw new System.IO.IOException("产品登记名称不匹配，未覆盖其他程序。");
            string productDirectory = Normalize(product.Directory);
            string markerValue = string.Equals(product.Code, markerCode, StringComparison.OrdinalIgnoreCase)
                ? Normalize(markerDirectory)
                : null;
            if (productDirectory != null && markerValue != null &&
                !InstallationLocation.SameDirectory(productDirectory, markerValue))
                throw new System.IO.IOException("Windows Installer 与安装路径记录不一致，请先核对原安装目录；未切换到其他位置。");
            string target = productDirectory ?? markerValue;
            if (target == null)
                throw new System.IO.IOException("检测到已安装产品，但原安装路径无法确认；请联系维护人员核对登记，未按全新安装处理。");
            return target;
        }

        /// <summary>
        /// Turns a registered path into a full path without trailing separators, rejecting relative
        /// paths, network shares and bare drive roots. For example, C:\App\ becomes C:\App, while
        /// C:\ trims to C:, whose length equals that of its root, so it is refused.
        /// </summary>
        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (!System.IO.Path.IsPathRooted(path))
                throw new System.IO.IOException("登记安装路径不是完整路径。");
            string full = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Length <= System.IO.Path.GetPathRoot(full).Length)
                throw new System.IO.IOException("登记安装位置不是有效的本机程序目录。");
            return full;
        }

        private static string Info(string code, string property)
        {
            // Uses two calls: the first, with a null buffer, reports the needed length (234 means
            // more data), then a buffer one larger leaves room for the terminating null. An empty
            // value comes back as null.
            uint size = 0;
            uint status = MsiGetProductInfoW(code, property, null, ref size);
            if (status == 0 && size == 0) return null;
            if (status != 0 && status != 234) throw new System.IO.IOException("读取已安装产品信息失败（Windows Installer " + status + "）。");
            // checked makes an oversized length throw instead of wrapping.
            var builder = new StringBuilder(checked((int)size + 1));
            size = (uint)builder.Capacity;
            status = MsiGetProductInfoW(code, property, builder, ref size);
            if (status != 0) throw new System.IO.IOException("读取已安装产品信息失败（Windows Installer " + status + "）。");
            return builder.ToString();
        }

        internal sealed class Product
        {
            internal string Code;
            internal string Name;
            internal string Directory;
            internal string Version;
            internal int State;
            /// <summary>
            /// Only state 5 counts as installed; Read also returns -1 records, which callers filter
            /// out through this property.
            /// </summary>
            internal bool Installed { get { return State == 5; } }
        }
    }
}
