/*
 * Runs an update of an installation found in the updater's own base directory. On load it reads a
 * latest switch from the command line and has the worker prepare an update on a background thread.
 * WaitAndUpdate then recovers any earlier installation and picks the release from a beta marker
 * file, the switch and the OS architecture. It downloads and verifies the archive, waits for the
 * main application to exit, and applies the archive with progress and a file-release callback. The
 * cancellation source and applyingUpdate flag are shared by the close button, the window close and
 * every await, and Quit is the only way the window actually closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OneCommanderUpdater
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Native fallbacks used by TryGetProcessPath when reading Process.MainModule fails.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool QueryFullProcessImageName(
			IntPtr hProcess,
			int dwFlags,
			StringBuilder lpExeName,
			ref int lpdwSize);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr OpenProcess(
			int dwDesiredAccess,
			bool bInheritHandle,
			int dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		private string installDirectory => worker.InstallDirectory;
		/// <summary>
		/// A single static client is shared by all downloads, and each request times out after 30
		/// seconds.
		/// </summary>
		private readonly static HttpClient httpClient = new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(30)
		};
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private readonly UpdaterWorker worker = new UpdaterWorker(AppContext.BaseDirectory);
		/// <summary>
		/// Starting at -1 means the first progress report always differs from it, so it is never
		/// suppressed.
		/// </summary>
		private int lastReportedPercent = -1;
		/// <summary>
		/// While true, neither the cancel button nor closing the window cancels, because files are
		/// being replaced.
		/// </summary>
		private bool applyingUpdate = false;
		private bool shuttingDown = false;

		public MainWindow()
		{
			InitializeComponent();
			Loaded += OnLoaded;
		}

		private async void OnLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Skip(1) drops the executable path, and both slash and dash forms match
				// case-insensitively.
				bool getLatest = Environment.GetCommandLineArgs().Skip(1)
					.Any(arg => arg.Equals("/latest", StringComparison.OrdinalIgnoreCase) ||
								arg.Equals("-latest", StringComparison.OrdinalIgnoreCase));

				PortableUpdate update = await Task.Run(() => worker.Prepare(getLatest));
				// A null result quits silently with Quit's default exit code of 1.
				if (update is null)
				{
					Quit();
				}
				else if (!string.IsNullOrWhiteSpace(update.Error))
				{
					Quit(update.Error, update.ExitCode);
				}
				else
				{
					await WaitAndUpdate(update, getLatest);
				}
			}
			catch (OperationCanceledException)
			{
				Quit("Update cancelled.");
			}
			catch (Exception ex)
			{
				Quit("The updater couldn't continue. " + ex.Message);
			}
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			if (shuttingDown) return;
			// Closing is vetoed until Quit sets shuttingDown. Otherwise it only requests
			// cancellation, which surfaces as OperationCanceledException in OnLoaded and then
			// calls Quit.
			e.Cancel = true;
			if (!applyingUpdate)
			{
				cancellation.Cancel();
			}
		}

		private async Task<bool> WaitForOCToClose()
		{
			string executable = Path.Combine(installDirectory, "OneCommander.exe");
			// Checks once per second, at most 30 times. For example, if the app exits after 5
			// checks, the sixth returns true, and after 30 failed checks the method returns false.
			// Only processes whose image path equals this install's executable count.
			for (int remaining = 30; remaining > 0; remaining--)
			{
				cancellation.Token.ThrowIfCancellationRequested();
				bool runningOC = false;
				foreach (Process p in Process.GetProcessesByName("OneCommander"))
				{
					using (p)
					{
						runningOC |= IsProcessAtPath(p, executable);
					}
				}

				if (runningOC)
				{
					WaitingMessage.Text = "Close OneCommander (☰ → Exit) to continue. Canceling in " + remaining + "s.";
					await Task.Delay(1000, cancellation.Token);
					continue;
				}

				return true;
			}

			return false;
		}

		private async Task WaitAndUpdate(PortableUpdate update, bool getLatest)
		{
			string updateFile = Path.Combine(installDirectory, "update.zip");
			// Recovery with a running app would touch locked files, so the app must close first.
			// Resetting afterwards makes cancellation possible again during the download.
			if (update.NeedsRecovery)
			{
				if (!await WaitForOCToClose())
				{
					throw new IOException("Close OneCommander and run the updater again to restore the previous installation.");
				}
				SetApplyingUpdate(indeterminate: true);
				await Task.Run(() => { CloseConnector(); update.Recover(); });
				ResetApplyingUpdate();
			}
			else await Task.Run(update.Recover);

			bool betaBuild = File.Exists(Path.Combine(installDirectory, "BetaInformation.txt"));

			string archSuffix = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "-arm64" : string.Empty;
			// The beta marker wins over the switch. For example, a beta install on Arm64 uses
			// "beta" and "-arm64", while a plain x64 install without the switch uses empty strings
			// for both.
			string buildType = betaBuild ? "beta" : getLatest ? "ahead" : string.Empty;
			Uri versionUri = new Uri("https://downloads.example/version" + buildType + archSuffix + ".txt");
			Version version = await UpdateDownload.GetReleaseVersion(httpClient, versionUri, cancellation.Token);
			Uri checksumUri = new Uri($"https://downloads.example/package{version}{archSuffix}.sha256");
			string expectedSha256 = await UpdateDownload.GetReleaseChecksum(httpClient, checksumUri, cancellation.Token);
			Uri archiveUri = new Uri($"https://downloads.example/package{version}{archSuffix}.zip");
			// The archive stream stays open through Apply and is disposed before update.zip is
			// deleted below.
			using (FileStream archive = await UpdateDownload.GetVerifiedArchive(
				httpClient,
				archiveUri,
				updateFile,
				expectedSha256,
				(message) => UpdateStatus(message),
				cancellation.Token))
			{
				// The check comes after the download, so the app can stay open while the archive
				// is fetched.
				if (!await WaitForOCToClose())
				{
					Quit("OneCommander is still running. Close it and run the updater again.");
					return;
				}
				SetApplyingUpdate();
				await Task.Run(() => update.Apply(archive, UpdateProgress, PrepareToReplaceFiles));
			}

			// Failure to delete the archive is ignored, because the update has already been
			// applied.
			try { File.Delete(updateFile); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }

			StartOC();

			Quit("", 0);
		}

		/// <summary>
		/// Processes that exited or deny access are treated as not matching rather than failing the
		/// scan.
		/// </summary>
		internal static bool IsProcessAtPath(Process process, string executable)
		{
			try
			{
				return string.Equals(TryGetProcessPath(process), executable, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception ex) when (ex is InvalidOperationException ||
									   ex is System.ComponentModel.Win32Exception ||
									   ex is NotSupportedException)
			{
				return false;
			}
		}

		private static string? TryGetProcessPath(Process process)
		{
			try
			{
				return process.MainModule?.FileName;
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// If the process cannot be opened either, the original Win32Exception is rethrown.
				IntPtr handle = OpenProcess(0x1000, false, process.Id);
				if (handle == IntPtr.Zero) throw;

				try
				{
					StringBuilder buffer = new StringBuilder(1024);
					int size = buffer.Capacity;
					// The size is passed in as the buffer capacity and comes back as the number of
					// characters written.
					if (QueryFullProcessImageName(handle, 0, buffer, ref size))
					{
						return buffer.ToString(0, size);
					}

					// Because SetLastError is set, the parameterless constructor picks up the
					// native error code.
					throw new System.ComponentModel.Win32Exception();
				}
				finally
				{
					CloseHandle(handle);
				}
			}
		}

		/// <summary>
		/// Called from the download on other threads, so the text change is marshalled to the UI
		/// thread.
		/// </summary>
		private void UpdateStatus(string message)
		{
			if (Dispatcher.CheckAccess())
			{
				WaitingMessage.Text = message;
				return;
			}

			Dispatcher.BeginInvoke(() => WaitingMessage.Text = message);
		}

		private void SetApplyingUpdate(bool indeterminate = false)
		{
			applyingUpdate = true;
			lastReportedPercent = -1;
			pb.IsIndeterminate = indeterminate;
			pb.Value = 0;
			WaitingDP.Visibility = Visibility.Collapsed;
			pbHolder.Visibility = Visibility.Visible;
		}

		private void ResetApplyingUpdate()
		{
			applyingUpdate = false;
			lastReportedPercent = -1;
			pb.IsIndeterminate = false;
			pb.Value = 0;
			WaitingDP.Visibility = Visibility.Visible;
			pbHolder.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Reports throttle to whole-percent steps, and Interlocked is used because Apply runs off
		/// the UI thread. With a total of 200, processed 2 posts 1%, processed 3 (1.5%) is skipped,
		/// and processed 200 always posts. A total of 0 gives 0.
		/// </summary>
		private void UpdateProgress(int processed, int total)
		{
			double percent = total == 0 ? 0 : processed * 100d / total;
			int wholePercent = (int)percent;
			if (processed < total && Interlocked.Exchange(ref lastReportedPercent, wholePercent) == wholePercent)
			{
				return;
			}

			Dispatcher?.BeginInvoke(() => pb.Value = percent, System.Windows.Threading.DispatcherPriority.Background);
		}

		private void StartOC()
		{
			try
			{
				string oc = Path.Combine(installDirectory, "onecommander.exe");
				if (File.Exists(oc))
				{
					// Shell execute launches the executable. A failure only shows a message, and
					// the updater still exits with 0.
					Process.Start(new ProcessStartInfo(oc) { UseShellExecute = true });
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Couldn't automatically start One Commander." + Environment.NewLine + ex.Message + Environment.NewLine + "Run it manually.");
			}
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			if (!applyingUpdate) cancellation.Cancel();
		}

		/// <summary>
		/// Checks that the connector executable can be opened exclusively, retried via RetryIo,
		/// before files are replaced. If the connector is missing, there is nothing to check.
		/// </summary>
		private void PrepareToReplaceFiles()
		{
			CloseConnector();

			string connector = Path.Combine(installDirectory, "OneCommanderConnector.exe");
			if (!File.Exists(connector)) return;

			try
			{
				PortableUpdate.RetryIo(() =>
				{
					using var stream = File.Open(connector, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
				});
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				throw new IOException("Could not open " + connector + " for replacement. Close the program using it and retry.", ex);
			}
		}

		private void CloseConnector()
		{
			string connector = Path.Combine(installDirectory, "OneCommanderConnector.exe");
			foreach (Process p in Process.GetProcessesByName("OneCommanderConnector"))
			{
				using (p)
				{
					try
					{
						if (!IsProcessAtPath(p, connector)) continue;
						// If the connector has no window to close or doesn't exit within 2
						// seconds, it is killed and given 2 more. Errors for a single process are
						// ignored.
						if (!p.CloseMainWindow() || !p.WaitForExit(2000))
						{
							if (!p.HasExited)
							{
								p.Kill();
								p.WaitForExit(2000);
							}
						}
					}
					catch (Exception ex) when (ex is InvalidOperationException ||
											   ex is System.ComponentModel.Win32Exception ||
											   ex is NotSupportedException)
					{ }
				}
			}
		}
		private void Quit(string userMessage = "", int exitCode = 1)
		{
			if (!string.IsNullOrWhiteSpace(userMessage))
			{
				MessageBox.Show(userMessage);
			}

			// The flag is set before Shutdown so OnClosing lets the window close.
			shuttingDown = true;
			Application.Current.Shutdown(exitCode);
		}
	}
}
