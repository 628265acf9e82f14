using System.IO;

namespace OneCommanderUpdater
{
	/// <summary>
	/// Checks the install folder that the updater runs from before an update is started.
	/// </summary>
	public class UpdaterWorker
	{
		public string InstallDirectory { get; }

		public UpdaterWorker(string installDirectory)
		{
			InstallDirectory = installDirectory;
		}

		/// <summary>
		/// Returns the update for the install folder. When the app's executable is not in the
		/// folder, the update carries an error and an exit code of its own.
		/// </summary>
		public PortableUpdate Prepare(bool getLatest)
		{
			PortableUpdate update = new PortableUpdate(InstallDirectory);
			const string executable = "OneCommander.exe";
			if (!File.Exists(Path.Combine(InstallDirectory, executable)))
			{
				update.Error = "The updater must run from the app's folder, but " + executable + " was not found in " + InstallDirectory + ".";
				update.ExitCode = 2;
			}
			return update;
		}
	}
}
