/*
 * Runs the installer window. On open it reads the existing product registration and uses it to
 * lock, pre-fill or block the install directory. Each button then leads into RunAsync, which
 * checks for .NET 8 and WebView2, downloads each planned item into one temporary cache folder, and
 * installs runtimes or the client in turn. A run with a null target only checks and installs
 * runtimes, while a non-null target also installs the client. Shared flags (installing,
 * downloading, restartRequired, registrationLocked, registrationInvalid, completedTarget) decide
 * which controls SetBusy enables and what the Install button does on its next click.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace PerceptionInstaller
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// When true, the client package comes from an embedded resource through ExtractClient
		/// instead of being downloaded; runtimes are downloaded either way.
		/// </summary>
		private const bool Offline = false;

		private bool installing;

		private bool downloading;

		/// <summary>
		/// Set once a runtime or MSI exits asking for a reboot. From then on RunAsync returns at
		/// once and SetBusy keeps the directory, Install and runtime controls disabled.
		/// </summary>
		private bool restartRequired;

		/// <summary>
		/// Set by the Closing handler when the user closes during a download, so that RunAsync's
		/// finally block closes the window once the cancelled run has unwound.
		/// </summary>
		private bool closeAfterCancellation;

		/// <summary>
		/// True after a runtime-only run was cancelled or failed mid-download, so the next Install
		/// click resumes with a null target instead of validating the directory.
		/// </summary>
		private bool resumeRuntimeOnly;

		/// <summary>
		/// True when the registration names a previous directory; the directory box then stays
		/// read-only so an update lands in the registered folder.
		/// </summary>
		private bool registrationLocked;

		/// <summary>
		/// True when the registration conflicts or cannot be read. Client installs are refused, but
		/// runtime checks are still allowed.
		/// </summary>
		private bool registrationInvalid;

		/// <summary>
		/// Folder the client was installed into. Once set, Install_Click stops installing and
		/// instead finishes, optionally launching the client.
		/// </summary>
		private string completedTarget;

		/// <summary>
		/// Created lazily by EnsureCache and reused by every later run of the window, so downloads
		/// and MSI logs from retries share one folder.
		/// </summary>
		private string cacheDirectory;

		private string shortcutWarning;

		private bool installedIndependently;

		private CancellationTokenSource cancellation;

		public MainWindow()
		{
			InitializeComponent();
			Title = "知觉涌现 · 1.8.20261201.2 在线安装";
			PackageDescription.Text = "检查 .NET 8 和 WebView2，仅从腾讯 COS/CDN 下载客户端及缺少的运行库。";
			try
			{
				MsiProductRegistration.Product registration = InstallationLocation.ReadRegistration();
				string conflict = InstallerUpgrade.DescribeConflict(registration, "1.8.20261201.2", "1.8.1088", "{8EAE6869-BAB0-4C62-A9D4-795792E7139A}");
				// The registered directory is used only when there is no conflict; otherwise
				// registrationLocked stays false and the conflict branch takes over.
				string previousDirectory = conflict == null ? InstallationLocation.ReadPreviousDirectory(registration) : null;
				registrationLocked = previousDirectory != null;
				InstallDirectory.Text = previousDirectory ?? InstallationLocation.DefaultDirectory;
				BrowseButton.IsEnabled = InstallDirectory.IsEnabled = !registrationLocked;
				if (conflict != null)
				{
					registrationInvalid = true;
					InstallDirectory.Text = registration.Directory ?? "";
					BrowseButton.IsEnabled = InstallDirectory.IsEnabled = InstallButton.IsEnabled = false;
					Fail(conflict);
				}
				else if (registrationLocked)
				{
					// A registered code equal to this package's product code means the run is a
					// repair; any other registered code is treated as an update.
					InstallButton.Content = string.Equals(registration.Code, "{8EAE6869-BAB0-4C62-A9D4-795792E7139A}", StringComparison.OrdinalIgnoreCase) ? "修复安装" : "开始更新";
					Status.Text = "检测到现有产品登记，将在原目录更新或修复：" + previousDirectory + "。已删除的程序文件也将恢复到此位置。";
				}
			}
			catch (Exception ex)
			{
				registrationInvalid = true;
				InstallDirectory.Text = "";
				BrowseButton.IsEnabled = InstallDirectory.IsEnabled = InstallButton.IsEnabled = false;
				Status.Text = "无法确认原安装登记，未改用其他目录：" + ex.Message;
			}
			// Closing is refused while a run is active. During a download it cancels the token
			// instead and lets RunAsync close the window afterwards; during MSI or runtime setup
			// the user has to wait.
			Closing += delegate(object _, CancelEventArgs e)
			{
				if (installing)
				{
					e.Cancel = true;
					if (downloading && cancellation != null)
					{
						closeAfterCancellation = true;
						Status.Text = "正在取消下载…";
						cancellation.Cancel();
					}
					else
					{
						Status.Text = "正在安装，请等待本次安装结束后关闭。";
					}
				}
			};
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
			{
				Description = "选择完整安装目录",
				SelectedPath = InstallDirectory.Text,
				ShowNewFolderButton = true
			})
			{
				if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					InstallDirectory.Text = folderBrowserDialog.SelectedPath;
				}
			}
		}

		private async void Install_Click(object sender, RoutedEventArgs e)
		{
			// After a successful client install this button acts as Finish. A launch failure keeps
			// the window open so the user can retry or untick the launch option.
			if (completedTarget != null)
			{
				try
				{
					if (LaunchAfterInstall.IsChecked.GetValueOrDefault())
					{
						InstalledClientLauncher.Launch(completedTarget);
					}
					Close();
				}
				catch (Exception ex)
				{
					Fail("安装已完成，但启动未成功：" + ex.Message + "。可以重试，或取消勾选后完成并从桌面打开。");
				}
			}
			else
			{
				// Resuming a cancelled runtime-only run skips directory validation, because no
				// client target is involved.
				if (resumeRuntimeOnly)
				{
					await RunAsync(null);
					return;
				}
				try
				{
					await RunAsync(InstallationLocation.Validate(InstallDirectory.Text));
				}
				catch (Exception ex)
				{
					Fail(ex.Message);
				}
			}
		}

		private async void Runtime_Click(object sender, RoutedEventArgs e)
		{
			// During a download, DownloadAsync relabels this button as cancel, so a click cancels
			// the download instead of starting another run.
			if (downloading && cancellation != null)
			{
				cancellation.Cancel();
			}
			else
			{
				await RunAsync(null);
			}
		}

		private void Fail(string text)
		{
			Status.Foreground = Brushes.Firebrick;
			Status.Text = text;
		}

		private void SetBusy(bool value)
		{
			installing = value;
			// The directory stays editable only when the window is idle and nothing pins it: a
			// pending restart, a finished install, or a locked or invalid registration. The
			// Install button stays enabled after completion because it then serves as Finish.
			InstallDirectory.IsEnabled = BrowseButton.IsEnabled = !value && !restartRequired && completedTarget == null && !registrationLocked && !registrationInvalid;
			InstallButton.IsEnabled = !value && !restartRequired && !registrationInvalid;
			RuntimeButton.IsEnabled = !value && !restartRequired && completedTarget == null;
			if (!value)
			{
				RuntimeButton.Content = "检查运行库";
			}
		}

		/// <summary>
		/// Starts a step that is not a download. Clearing downloading stops late progress callbacks
		/// from overwriting this text, and turns the cancel button back into a disabled check
		/// button.
		/// </summary>
		private void Phase(string text)
		{
			downloading = false;
			RuntimeButton.IsEnabled = false;
			RuntimeButton.Content = "检查运行库";
			Status.Text = text;
			InstallProgress.Visibility = Visibility.Visible;
			InstallProgress.IsIndeterminate = true;
			ProgressText.Text = "";
		}

		private async Task RunAsync(string target)
		{
			// Re-entry guard: an active run, a pending reboot, or a client install against an
			// invalid registration ends here without changing any state.
			if (installing || restartRequired || (target != null && registrationInvalid))
			{
				return;
			}
			SetBusy(value: true);
			Status.Foreground = Brushes.DimGray;
			resumeRuntimeOnly = false;
			closeAfterCancellation = false;
			// Each run gets a fresh token; the finally block disposes it and nulls the field so
			// the cancel paths never see a stale source.
			cancellation = new CancellationTokenSource();
			try
			{
				if (target != null)
				{
					// The registration and the running client are checked again before any
					// download, since either may have changed after the window opened.
					ProcessInstall.EnsureVersionAllowed(InstallationLocation.ReadRegistration());
					ProcessInstall.EnsureClientStopped();
				}
				Phase("正在检查 .NET 8 和 WebView2，请稍候。");
				bool[] status = await Task.Run(() => new bool[2]
				{
					RuntimeDetection.HasDotNet8(),
					RuntimeDetection.HasWebView2()
				});
				// Each planned item is downloaded and then installed at once. The client goes
				// through InstallClientAsync; every other item goes through the elevated runtime
				// installer.
				foreach (DownloadItem item in DownloadPlan.Create(status[0], status[1], target != null))
				{
					EnsureCache();
					string download = Path.Combine(cacheDirectory, item.FileName);
					if (Offline && item == DownloadPlan.Client)
					{
						await Task.Run(delegate
						{
							ExtractClient(download);
						});
					}
					else
					{
						await DownloadAsync(item, download);
					}
					if (item == DownloadPlan.Client)
					{
						await InstallClientAsync(download, target);
						continue;
					}
					Phase("下载已校验，正在安装 " + item.Name + "。");
					await Task.Run(delegate
					{
						ProcessInstall.InstallRuntime(item, download);
					});
				}
				InstallProgress.Visibility = Visibility.Collapsed;
				ProgressText.Text = "";
				if (completedTarget != null)
				{
					Status.Text = string.IsNullOrEmpty(shortcutWarning) ? "安装完成。可从桌面的知觉涌现快捷方式启动。点击“完成”退出安装程序；勾选下方选项可同时启动软件。" : "程序已安装，但桌面入口仍需处理：" + shortcutWarning + "。可勾选下方选项并点击“完成”打开新版。";
					if (!string.IsNullOrEmpty(shortcutWarning))
					{
						Status.Foreground = Brushes.Firebrick;
					}
					LaunchAfterInstall.Visibility = Visibility.Visible;
					InstallButton.Content = "完成";
				}
				else
				{
					Status.Text = ".NET 8 和 WebView2 运行库均已可用。";
				}
				if (installedIndependently && completedTarget != null)
				{
					Status.Text += " 新版已安装到 " + completedTarget + "，会继续使用原有配置和脚本。";
				}
			}
			catch (OperationCanceledException)
			{
				// Only a runtime-only run enters resume mode; after a cancelled client run, the
				// next click validates the directory again.
				resumeRuntimeOnly = target == null;
				Status.Text = "已取消下载，可在本窗口点击“继续下载”重试。";
				InstallButton.Content = "继续下载";
			}
			catch (ProcessInstall.RestartRequiredException exception)
			{
				restartRequired = true;
				Fail(exception.Message);
			}
			catch (Exception ex)
			{
				// The downloading flag shows whether the failure happened while fetching. That
				// decides between offering a resumed download and pointing at the cache folder
				// that keeps the logs.
				Fail((downloading ? "下载尚未完成：" : "操作未完成：") + ex.Message);
				if (downloading)
				{
					resumeRuntimeOnly = target == null;
					Status.Text += " 可在本窗口点击“继续下载”。";
					InstallButton.Content = "继续下载";
				}
				else if (cacheDirectory != null)
				{
					Status.Text += " 安装日志保留在 " + cacheDirectory + "。";
				}
			}
			finally
			{
				// SetBusy has to clear installing before Close is called, otherwise the Closing
				// handler would cancel the close.
				downloading = false;
				InstallProgress.IsIndeterminate = false;
				cancellation.Dispose();
				cancellation = null;
				SetBusy(value: false);
				if (closeAfterCancellation)
				{
					Close();
				}
			}
		}

		private async Task DownloadAsync(DownloadItem item, string file)
		{
			downloading = true;
			RuntimeButton.Content = "取消下载";
			RuntimeButton.IsEnabled = true;
			Status.Text = "正在下载 " + item.Name + "。";
			InstallProgress.Visibility = Visibility.Visible;
			InstallProgress.IsIndeterminate = false;
			await CdnDownload.DownloadAsync(item, file, new Progress<DownloadProgress>(delegate(DownloadProgress p)
			{
				// Progress reports can still arrive after Phase has cleared downloading; they are
				// dropped so the install-phase text is not overwritten.
				if (downloading)
				{
					Status.Text = p.IsReconnecting ? $"连接暂时中断，正在自动重连（第 {p.Attempt}/{CdnDownload.Reconnects} 次）…" : "正在下载 " + item.Name + "。";
					InstallProgress.IsIndeterminate = p.IsVerifying;
					if (!p.IsVerifying)
					{
						InstallProgress.Value = p.Percent;
					}
					// Sizes use decimal megabytes: 52,400,000 of 120,000,000 bytes shows as 52.4 /
					// 120.0 MB.
					ProgressText.Text = p.IsVerifying ? "正在校验下载文件…" : $"{p.Percent}% · {p.Received / 1000000.0:F1} / {p.Total / 1000000.0:F1} MB · {p.BytesPerSecond / 1000000.0:F1} MB/s";
				}
			}), cancellation.Token);
			// Ensures a cancellation is observed even if the download call returns normally after
			// the token was cancelled.
			cancellation.Token.ThrowIfCancellationRequested();
		}

		private async Task InstallClientAsync(string download, string target)
		{
			Phase("下载已校验，正在安装 " + DownloadPlan.Client.Name + "。");
			string installed = target;
			bool versioned;
			try
			{
				versioned = await Task.Run(() => ProcessInstall.InstallMsi(download, target));
			}
			catch (ProcessInstall.MsiInstallException exception) when (exception.SourceUnavailable)
			{
				// The old version's package source is gone, so the upgrade cannot remove it; the
				// new version goes into a folder of its own beside it instead.
				installed = InstallationLocation.ChooseIndependentDirectory(target);
				Phase("原版本的安装来源已不可用，正在将新版安装到 " + installed + "。");
				versioned = await Task.Run(() => ProcessInstall.InstallMsi(download, installed, exception.PreviousProductCode));
				installedIndependently = true;
			}
			// completedTarget is set last, so if the install or the shortcut check throws, the
			// window does not switch into Finish mode.
			shortcutWarning = DesktopShortcutRepair.CheckAfterInstall(installed, versioned);
			completedTarget = installed;
		}

		private static string NewDownloadDirectory()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Perception-Online-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		private void EnsureCache()
		{
			if (cacheDirectory == null)
			{
				cacheDirectory = NewDownloadDirectory();
			}
		}

		/// <summary>
		/// Copies the embedded package into the cache. It then rejects the copy unless its length
		/// and its upper-case hex SHA-256 both match the client item's recorded values.
		/// </summary>
		private static void ExtractClient(string destination)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Perception.Client.msi"))
			{
				if (stream == null)
				{
					throw new IOException("离线安装包缺少客户端内容。");
				}
				using (FileStream output = File.Create(destination))
				{
					stream.CopyTo(output);
				}
			}
			using (FileStream input = File.OpenRead(destination))
			using (SHA256 sha = SHA256.Create())
			{
				string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
				if (input.Length != DownloadPlan.Client.Size || !string.Equals(hash, DownloadPlan.Client.Sha256, StringComparison.Ordinal))
				{
					throw new IOException("离线客户端完整性校验失败，请重新获取安装包。");
				}
			}
		}
	}
}
