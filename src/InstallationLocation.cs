/*
 * Decides where the client is installed and refuses unsafe locations. Registry reads go through
 * the 64-bit HKLM view. Per-product values sit under ActiveRegistrationKey plus the braced
 * upper-case product code, with RegistrationKey as a shared fallback, and MsiProductRegistration
 * supplies installed products and resolves their directories. Validate normalizes a chosen path
 * and resolves links on its existing part through RealDirectory. It then applies overlap,
 * emptiness and nesting checks in a fixed order and returns the resolved path. SameDirectory and
 * RejectOverlap compare text only, so Validate resolves paths before handing them over.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PerceptionInstaller
{
    internal static class InstallationLocation
    {
        internal const string RegistrationKey = @"SOFTWARE\猫鲨\知觉涌现";
        internal const string ActiveRegistrationKey = @"SOFTWARE\猫鲨\知觉涌现安装";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

        internal static string DefaultDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "知觉涌现"); }
        }

        /// <summary>
        /// Reads the products registered under the fixed GUID and lets SelectInstalled choose among
        /// them, giving it a callback that returns each product's recorded directory from its
        /// per-product key.
        /// </summary>
        internal static MsiProductRegistration.Product ReadRegistration()
        {
            return MsiProductRegistration.SelectInstalled(
                MsiProductRegistration.ReadInstalled("{8EAE6869-BAB0-4C62-A9D4-795792E7139A}"),
                product => ReadManagedValue(product.Code, "路径"));
        }

        /// <summary>
        /// Returns null when the code is not a GUID, the per-product key is absent, or the value is
        /// missing or not a string. The code is reformatted with braces in upper case, so a
        /// lower-case code without braces still finds the key.
        /// </summary>
        private static string ReadManagedValue(string productCode, string propertyName)
        {
            Guid code;
            if (!Guid.TryParse(productCode, out code))
            {
                return null;
            }

            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey nativeKey = machine.OpenSubKey(ActiveRegistrationKey + @"\" + code.ToString("B").ToUpperInvariant()))
            {
                return nativeKey == null ? null : nativeKey.GetValue(propertyName) as string;
            }
        }

        internal static bool UsesVersionedShortcut(string productCode)
        {
            // Only a string value "1" counts; a DWORD 1 reads as null through the string cast and
            // gives false.
            return ReadManagedValue(productCode, "版本快捷方式") == "1";
        }

        internal static bool HasActiveRegistration(string productCode, string directory)
        {
            string installed = ReadManagedValue(productCode, "路径");
            // A missing or blank recorded path never matches; otherwise the match is textual and
            // case-insensitive.
            return !string.IsNullOrWhiteSpace(installed) && SameDirectory(installed, directory);
        }

        internal static string ReadPreviousDirectory()
        {
            return ReadPreviousDirectory(ReadRegistration());
        }

        internal static string ReadPreviousDirectory(MsiProductRegistration.Product installed)
        {
            if (installed == null)
            {
                return null;
            }

            string native = ReadManagedValue(installed.Code, "路径");
            // A per-product value wins even when empty, since only null falls through to the
            // shared key, whose ProductCode and path are passed to ResolveDirectory along with
            // installed.
            if (native != null)
            {
                return MsiProductRegistration.ResolveDirectory(installed, installed.Code, native);
            }

            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.OpenSubKey(RegistrationKey))
            {
                return MsiProductRegistration.ResolveDirectory(installed, key == null ? null : key.GetValue("ProductCode") as string,
                    key == null ? null : key.GetValue("路径") as string);
            }
        }

        internal static string Validate(string text)
        {
            return Validate(text, false);
        }

        internal static string ValidateIndependent(string text)
        {
            return Validate(text, true);
        }

        internal static string ChooseIndependentDirectory(string previous)
        {
            // Tries at most 32 sibling names: for C:\Apps\X it checks C:\Apps\X-新版, then
            // C:\Apps\X-新版-2 through -32, taking the first that is neither a file nor a directory.
            // The chosen name still goes through ValidateIndependent, which can throw.
            for (int index = 1; index <= 32; index++)
            {
                string candidate = previous + (index == 1 ? "-新版" : "-新版-" + index);
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                {
                    return ValidateIndependent(candidate);
                }
            }

            throw new IOException("找不到可用的新安装目录，请保留安装日志。");
        }

        private static string Validate(string text, bool independent)
        {
            // Blank and relative paths are refused before any normalization.
            if (string.IsNullOrWhiteSpace(text) || !Path.IsPathRooted(text))
            {
                throw new IOException("请选择完整的安装目录。");
            }

            // Trimming trailing separators turns "C:\" into "C:", which the root-length check
            // below rejects. Any path starting with \\, UNC or \\?\ alike, is rejected as well.
            string candidate = Path.GetFullPath(text.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (candidate.StartsWith(@"\\", StringComparison.Ordinal) ||
                candidate.Length <= Path.GetPathRoot(candidate).Length)
            {
                throw new IOException("请选择本机磁盘中的独立安装目录。");
            }

            DirectoryInfo existing = new DirectoryInfo(candidate);
            // Walks up to the nearest existing ancestor; reaching null means even the drive root
            // is missing.
            while (existing != null && !existing.Exists)
            {
                existing = existing.Parent;
            }

            if (existing == null)
            {
                throw new IOException("安装磁盘不存在。");
            }

            // Rebuilds the path on the ancestor's real location so links and junctions are
            // resolved before comparisons: if D:\Link points to E:\Real, D:\Link\App becomes
            // E:\Real\App, with the missing tail kept as typed.
            candidate = Path.Combine(RealDirectory(existing.FullName),
                candidate.Substring(existing.FullName.TrimEnd('\\').Length).TrimStart('\\'));
            // A normal install must reuse the registered directory; an independent one ignores it
            // and must instead stay clear of every installed product's directory.
            string previous = independent ? null : ReadPreviousDirectory();
            if (independent)
            {
                foreach (MsiProductRegistration.Product product in MsiProductRegistration.ReadInstalled("{8EAE6869-BAB0-4C62-A9D4-795792E7139A}"))
                {
                    string oldDirectory = ReadPreviousDirectory(product);
                    // Directories that exist are resolved to their real path so the overlap test
                    // sees through links.
                    RejectOverlap(candidate, Directory.Exists(oldDirectory) ? RealDirectory(oldDirectory) : oldDirectory);
                }
            }

            if (File.Exists(candidate))
            {
                throw new IOException("所选安装路径是一个文件。");
            }

            // An independent target must not exist yet, even as an empty directory.
            if (independent && Directory.Exists(candidate))
            {
                throw new IOException("用于安装新版的目录已被占用，请重试。");
            }

            // A non-empty directory is accepted only when it is the registered install directory,
            // which allows repair in place.
            if (Directory.Exists(candidate) && Directory.GetFileSystemEntries(candidate).Length != 0)
            {
                if (previous == null || !SameDirectory(candidate, previous))
                {
                    throw new IOException("此目录已有其他文件，请选择空目录或已登记的知觉涌现安装目录。");
                }
            }

            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey old = machine.OpenSubKey(@"SOFTWARE\猫鲨\墨水瓶"))
            {
                string existingOldPath = old == null ? null : old.GetValue("路径") as string;
                // The other client's recorded path is checked only while it exists, because
                // RealDirectory must open it.
                if (!string.IsNullOrWhiteSpace(existingOldPath) && Directory.Exists(existingOldPath))
                {
                    RejectOverlap(candidate, RealDirectory(existingOldPath));
                }
            }

            string previousDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dravevik", "Maoshazhihe");
            if (Directory.Exists(previousDataPath))
            {
                RejectOverlap(candidate, RealDirectory(previousDataPath));
            }

            // Only ancestors are checked, so a candidate that itself holds the executable, as on
            // reinstall, passes, while one inside a directory holding either executable fails.
            for (DirectoryInfo parent = Directory.GetParent(candidate); parent != null; parent = parent.Parent)
            {
                if (File.Exists(Path.Combine(parent.FullName, "墨水瓶.exe")) ||
                    File.Exists(Path.Combine(parent.FullName, "知觉涌现.exe")))
                {
                    throw new IOException("安装目录不能位于其他客户端的内部。");
                }
            }

            // Last, a registered previous directory pins the result: any other path fails, and the
            // message names the registered path.
            if (previous != null && !SameDirectory(candidate, previous))
            {
                throw new IOException("已安装知觉涌现，请沿用已登记的安装目录：" + previous);
            }

            return candidate;
        }

        /// <summary>
        /// Textual comparison after full-path expansion, with trailing separators removed and case
        /// ignored, so C:\App\ equals c:\app but links are not followed.
        /// </summary>
        internal static bool SameDirectory(string a, string b)
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        internal static void RejectOverlap(string target, string existing)
        {
            // The appended separator keeps siblings apart: C:\App\ and C:\App2\ do not prefix each
            // other, while equal paths or either one inside the other throw.
            string left = Path.GetFullPath(target).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string right = Path.GetFullPath(existing).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (left.StartsWith(right, StringComparison.OrdinalIgnoreCase) ||
                right.StartsWith(left, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("安装目录与旧版或用户数据目录重叠，请选择其他目录。");
            }
        }

        private static string RealDirectory(string path)
        {
            // Opens the directory with no read or write access just to get a handle, then asks
            // Windows for its final path, which follows links and junctions.
            using (SafeFileHandle handle = CreateFileW(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    throw new IOException("无法确认安装目录位置（Windows 错误 " + Marshal.GetLastWin32Error() + "）。");
                }

                StringBuilder buffer = new StringBuilder(32768);
                uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
                // Zero means failure, and a result not smaller than the buffer is the size it
                // would need, so both count as unresolvable.
                if (length == 0 || length >= buffer.Capacity)
                {
                    throw new IOException("无法解析安装目录。");
                }

                string resolved = buffer.ToString();
                // The \\?\ prefix is dropped so the result compares with paths built by the Path
                // methods.
                return resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved.Substring(4) : resolved;
            }
        }
    }
}
