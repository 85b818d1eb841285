using System;
using System.IO;

namespace PerceptionInstaller
{
    /// <summary>
    /// Reads the client's desktop shortcut and never writes it: the MSI owns the shortcut, this
    /// only tells whether it belongs to the folder being installed.
    /// </summary>
    internal static class DesktopShortcutRepair
    {
        internal static void CheckBeforeInstall(string target, bool versioned)
        {
            string current = ShortcutTarget(ShortcutPath(target, versioned));
            // A shortcut whose file is gone belongs to no client, so the MSI may take it over.
            if (current != null && File.Exists(current) &&
                !InstallationLocation.SameDirectory(current, InstalledClientLauncher.ExecutablePath(target)))
            {
                throw new IOException("桌面快捷方式指向其他目录中的客户端（" + current + "），安装会接管它。请先核对原有客户端。");
            }
        }

        /// <summary>
        /// Returns null when the shortcut opens the installed client, else what is wrong with it.
        /// </summary>
        internal static string CheckAfterInstall(string target, bool versioned)
        {
            string path = ShortcutPath(target, versioned);
            string current = ShortcutTarget(path);
            if (current == null)
            {
                return "未找到桌面快捷方式 " + path;
            }
            return InstallationLocation.SameDirectory(current, InstalledClientLauncher.ExecutablePath(target))
                ? null
                : "桌面快捷方式仍指向 " + current;
        }

        private static string ShortcutPath(string target, bool versioned)
        {
            // msiexec runs with ALLUSERS=1, so the shortcut lies on the all-users desktop. A
            // versioned shortcut carries the installer's label beside an older version's one.
            string name = Path.GetFileNameWithoutExtension(InstalledClientLauncher.ExecutablePath(target));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                name + (versioned ? " 1.8.20261201.2" : "") + ".lnk");
        }

        private static string ShortcutTarget(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            object shell = null;
            object shortcut = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                shortcut = ((dynamic)shell).CreateShortcut(path);
                return (string)((dynamic)shortcut).TargetPath;
            }
            finally
            {
                InstalledClientLauncher.Release(shortcut);
                InstalledClientLauncher.Release(shell);
            }
        }
    }
}
