/*
 * Runs the installers for this package. The runtime setups and msiexec are started elevated and
 * awaited, and exit code 3010 becomes a restart request. InstallMsi first rechecks that the client
 * is stopped and that the registration is unchanged, then builds the msiexec command line with
 * Quote. After a zero exit it verifies the executable and the registered product code, version and
 * directory before reporting success. A failed upgrade raises MsiInstallException, whose
 * SourceUnavailable lets the window retry into a separate folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PerceptionInstaller
{
    internal static class ProcessInstall
    {
        /// <summary>
        /// Wraps a value as one argument under Windows command-line parsing, where backslashes
        /// matter only before a quote or the closing quote. For example, a\"b becomes "a\\\"b", and
        /// C:\dir\ becomes "C:\dir\\".
        /// </summary>
        internal static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int slashes = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\') { slashes++; continue; }
                if (c == '"')
                {
                    // 在行尾或反斜杠后引号属于参数语法：反斜杠必须转成两倍，
                    // 引号本身再转义一次。
                    builder.Append('\\', slashes * 2 + 1);
                    builder.Append(c);
                    slashes = 0;
                    continue;
                }
                // Backslashes before an ordinary character are copied unchanged.
                builder.Append('\\', slashes);
                slashes = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped.
            builder.Append('\\', slashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
        internal static void InstallRuntime(DownloadItem item, string file)
        {
            // Every item other than the .NET item is run with the second set of switches.
            bool dotnet = item == DownloadPlan.Net;
            string arguments = dotnet ? "/install /quiet /norestart" : "/silent /install";
            int exitCode = Wait(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = true,
                Verb = "runas"
            }, item.Name);
            if (exitCode != 0) throw new IOException(item.Name + "安装返回错误 " + exitCode + "。");
            // A zero exit code is not enough on its own; the runtime must also be detected
            // afterwards.
            if (!(dotnet ? RuntimeDetection.HasDotNet8() : RuntimeDetection.HasWebView2()))
                throw new IOException("安装后仍未检测到 " + item.Name);
        }

        /// <summary>
        /// The mode arguments are exclusive, in priority order: repair returns first, then
        /// independent, and only a plain install or upgrade gets the previous product code.
        /// Example: repair and independent both true yield only the REINSTALL properties.
        /// </summary>
        internal static string BuildMsiArguments(string file, string target, string logPath,
            bool repair, string previousProductCode, bool independent,
            bool versionedShortcut)
        {
            // MSI 属性中的路径必须成为一个命令行参数值，而不能作为额外命令行
            // 继续解析。
            string arguments = "/i " + Quote(file) + " /qn /norestart /L*v "
                + Quote(logPath)
                + " ALLUSERS=1 INSTALLDIR=" + Quote(target)
                + " ARPINSTALLLOCATION=" + Quote(target)
                + " MSIRESTARTMANAGERCONTROL=Disable";
            if (versionedShortcut) arguments += " PERCEPTIONVERSIONSHORTCUT=1";
            if (repair) return arguments + " REINSTALL=ALL REINSTALLMODE=vamus";
            if (independent) return arguments + " PERCEPTIONINDEPENDENT=1";
            return previousProductCode == null ? arguments
                : arguments + " PERCEPTIONPREVIOUSPRODUCT=" + Quote(previousProductCode);
        }

        internal static void EnsureClientStopped()
        {
            try
            {
                // Opening the client's named mutex succeeds only while the mutex exists, so
                // success means the client is running. A missing mutex is the normal case, and
                // access denied means another session holds it.
                using (Mutex.OpenExisting("Global\\____mao_sha_zhi_he____"))
                {
                    throw new IOException("客户端仍在运行，请先从托盘或应用菜单退出新版和旧版客户端，再继续安装。");
                }
            }
            catch (WaitHandleCannotBeOpenedException) { }
            catch (UnauthorizedAccessException)
            {
                throw new IOException("检测到正在使用的客户端会话，请先退出客户端再安装。");
            }
        }

        internal static bool InstallMsi(string file, string target, string independentOfProductCode = null)
        {
            // These checks repeat just before msiexec, since a client may have started or the
            // registration may have changed during the download.
            EnsureClientStopped();
            MsiProductRegistration.Product installed = InstallationLocation.ReadRegistration();
            EnsureVersionAllowed(installed);
            // A registration with this package's own product code means the package is reinstalled
            // over itself.
            bool repair = string.Equals(installed?.Code, "{8EAE6869-BAB0-4C62-A9D4-795792E7139A}", StringComparison.OrdinalIgnoreCase);
            bool independent = independentOfProductCode != null;
            if (independent)
            {
                // The independent retry is valid only while the registered product is still
                // exactly the old one named by the failed upgrade.
                if (repair || installed?.Version == "1.8.1088" || !string.Equals(installed?.Code, independentOfProductCode, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("已登记的旧版本发生变化，请重新打开安装程序。");
                // Validation must return the same folder that was passed in, so the directory
                // cannot be swapped between choosing it and installing into it.
                if (!InstallationLocation.SameDirectory(InstallationLocation.ValidateIndependent(target), target))
                    throw new IOException("新的安装位置发生变化，请重试。");
            }
            else if (!InstallationLocation.SameDirectory(InstallationLocation.Validate(target), target))
            {
                throw new IOException("安装位置发生变化，请重试。");
            }
            // The log sits beside the downloaded package. The independent attempt uses its own
            // file name, so the failed upgrade's log is kept.
            string log = Path.Combine(Path.GetDirectoryName(file), independent
                ? "client-install-independent.log" : "client-install.log");
            bool versioned = independent || InstallationLocation.UsesVersionedShortcut(installed?.Code);
            DesktopShortcutRepair.CheckBeforeInstall(target, versioned);
            int exit = RunMsi(BuildMsiArguments(file, target, log, repair,
                installed?.Code, independent, versioned), "客户端");
            if (exit != 0)
            {
                // Rechecking the registration first lets a conflict found after the failure
                // replace the generic MSI error.
                EnsureVersionAllowed(InstallationLocation.ReadRegistration());
                // The previous code is passed on only for a plain upgrade whose package file still
                // exists; repairs and independent attempts pass null.
                throw new MsiInstallException(exit, log, repair || independent || !File.Exists(file) ? null : installed?.Code);
            }
            // Success is confirmed from the result, not from the exit code. The executable must
            // exist, and the active registration must be this product code at the expected
            // version, registered in the target directory.
            if (!File.Exists(InstalledClientLauncher.ExecutablePath(target)))
                throw new IOException("安装后未找到客户端入口。安装日志：" + log);
            MsiProductRegistration.Product active = InstallationLocation.ReadRegistration();
            if (!string.Equals(active?.Code, "{8EAE6869-BAB0-4C62-A9D4-795792E7139A}", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(active.Version, "1.8.1088", StringComparison.Ordinal))
                throw new IOException("安装后未核对到生效的目标产品版本。安装日志：" + log);
            string registeredDirectory = InstallationLocation.ReadPreviousDirectory(active);
            if (registeredDirectory == null || !InstallationLocation.SameDirectory(registeredDirectory, target)
                || !InstallationLocation.HasActiveRegistration("{8EAE6869-BAB0-4C62-A9D4-795792E7139A}", target))
                throw new IOException("安装路径登记未核对通过。安装日志：" + log);
            return versioned;
        }

        internal static void EnsureVersionAllowed(MsiProductRegistration.Product installed)
        {
            string error = InstallerUpgrade.DescribeConflict(installed, "1.8.20261201.2", "1.8.1088", "{8EAE6869-BAB0-4C62-A9D4-795792E7139A}");
            if (error != null) throw new IOException(error);
        }

        private static int RunMsi(string arguments, string name)
        {
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            return Wait(new ProcessStartInfo(msiexec, arguments)
            {
                UseShellExecute = true,
                Verb = "runas"
            }, name);
        }

        private static int Wait(ProcessStartInfo start, string name)
        {
            using (Process process = Process.Start(start))
            {
                if (process == null) throw new IOException("无法启动" + name + "安装程序。");
                process.WaitForExit();
                // 3010 is the Windows Installer code for success that needs a reboot. It becomes
                // RestartRequiredException, which the window treats as final until the computer
                // restarts.
                if (process.ExitCode == 3010)
                    throw new RestartRequiredException(name + "已安装，需要重启电脑后继续。");
                return process.ExitCode;
            }
        }

        internal sealed class RestartRequiredException : Exception
        {
            internal RestartRequiredException(string message) : base(message) { }
        }

        internal sealed class MsiInstallException : IOException
        {
            internal readonly bool SourceUnavailable;
            internal readonly string PreviousProductCode;
            internal MsiInstallException(int exitCode, string logPath, string previousProductCode)
                : base(string.Format("客户端安装返回错误 {0}，安装日志：{1}", exitCode, logPath))
            {
                PreviousProductCode = previousProductCode;
                // Whether the failure comes from a missing old package source is decided once,
                // here, from the exit code, the log and the previous product code.
                SourceUnavailable = InstallerUpgrade.MissingSource(exitCode, logPath, previousProductCode);
            }
        }
    }
}
