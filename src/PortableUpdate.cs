using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace OneCommanderUpdater
{
	/// <summary>
	/// Replaces the files of the install folder with those of an update package. Replaced files
	/// are kept in a backup folder until the update is finished, so that a cut-off update can
	/// be undone.
	/// </summary>
	public class PortableUpdate
	{
		private readonly string installDirectory;
		private readonly string backupDirectory;
		// Lists the files that the unfinished update added, one relative path a line.
		private readonly string markerFile;

		public PortableUpdate(string installDirectory)
		{
			this.installDirectory = installDirectory;
			backupDirectory = Path.Combine(installDirectory, "UpdateBackup");
			markerFile = Path.Combine(backupDirectory, "unfinished-update.txt");
		}

		public string? Error { get; set; }

		public int ExitCode { get; set; }

		public bool NeedsRecovery => File.Exists(markerFile);

		public void Apply(Stream archive, Action<int, int> progress, Action prepareToReplaceFiles)
		{
			using ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
			// Folder entries have an empty name.
			ZipArchiveEntry[] files = zip.Entries.Where(entry => entry.Name.Length > 0).ToArray();
			prepareToReplaceFiles();
			Directory.CreateDirectory(backupDirectory);
			File.WriteAllText(markerFile, "");
			for (int i = 0; i < files.Length; i++)
			{
				string target = Path.Combine(installDirectory, files[i].FullName);
				if (File.Exists(target))
				{
					string backup = Path.Combine(backupDirectory, files[i].FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
					RetryIo(() => File.Move(target, backup, true));
				}
				else
				{
					File.AppendAllLines(markerFile, new[] { files[i].FullName });
				}
				Directory.CreateDirectory(Path.GetDirectoryName(target)!);
				files[i].ExtractToFile(target);
				progress(i + 1, files.Length);
			}
			File.Delete(markerFile);
			DeleteBackup();
		}

		/// <summary>
		/// Undoes an update that was cut off, or else deletes the backup of a finished one.
		/// </summary>
		public void Recover()
		{
			if (NeedsRecovery)
			{
				foreach (string added in File.ReadAllLines(markerFile).Where(line => line.Length > 0))
				{
					string path = Path.Combine(installDirectory, added);
					if (File.Exists(path)) RetryIo(() => File.Delete(path));
				}
				foreach (string backup in Directory.GetFiles(backupDirectory, "*", SearchOption.AllDirectories))
				{
					if (backup == markerFile) continue;
					string target = Path.Combine(installDirectory, Path.GetRelativePath(backupDirectory, backup));
					Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					RetryIo(() => File.Move(backup, target, true));
				}
				File.Delete(markerFile);
			}
			DeleteBackup();
		}

		/// <summary>
		/// Files that are still locked, such as the running updater's own old executable, are
		/// left for a later run.
		/// </summary>
		private void DeleteBackup()
		{
			if (!Directory.Exists(backupDirectory)) return;
			try
			{
				foreach (string file in Directory.GetFiles(backupDirectory, "*", SearchOption.AllDirectories))
				{
					try { File.Delete(file); }
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
				}
				Directory.Delete(backupDirectory, true);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		/// <summary>
		/// A process that was just closed may hold its files a moment longer, so a failed file
		/// operation is tried again for about two seconds before its last exception is rethrown.
		/// </summary>
		public static void RetryIo(Action action)
		{
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					action();
					return;
				}
				catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 10)
				{
					Thread.Sleep(200);
				}
			}
		}
	}
}
