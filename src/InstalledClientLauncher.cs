/*
 * Starts the installed client from its directory so that it does not run with the installer's
 * elevation. Launch checks that the executable exists. It starts the executable directly when the
 * current token is not in the Administrators role, and otherwise asks the desktop window's shell,
 * reached through COM objects, to run it. Release frees each COM reference afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PerceptionInstaller
{
    internal static class InstalledClientLauncher
    {
        internal static string ExecutablePath(string installationDirectory)
        {
            // Path.GetFullPath makes a relative directory absolute against the current working
            // directory.
            return Path.Combine(Path.GetFullPath(installationDirectory), "知觉涌现.exe");
        }

        internal static void Launch(string installationDirectory)
        {
            string executablePath = ExecutablePath(installationDirectory);
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException("找不到已安装的程序入口", executablePath);
            }

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Without the Administrators role the child inherits an ordinary token, so a
                // normal shell start is enough.
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = true, WorkingDirectory = installationDirectory });
                    return;
                }
            }

            // An elevated installer still needs a non-elevated client: instruct the user's shell explicitly.
            object shell = null;
            object window = null;
            object document = null;
            object application = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
                object location = 0;
                object root = 0;
                int handle;
                window = ((dynamic)shell).FindWindowSW(ref location, ref root, 8, out handle, 1);
                // A null window means no desktop window was found, so the user is sent to the
                // desktop shortcut instead.
                if (window == null)
                {
                    throw new IOException("当前桌面不可用，请从桌面快捷方式启动软件");
                }

                document = ((dynamic)window).Document;
                application = ((dynamic)document).Application;
                ((dynamic)application).ShellExecute(executablePath, string.Empty, installationDirectory, "open", 1);
            }
            finally
            {
                // References are released in reverse order of acquisition. Release skips nulls, so
                // a failure midway still frees whatever was obtained.
                Release(application);
                Release(document);
                Release(window);
                Release(shell);
            }
        }

        internal static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
