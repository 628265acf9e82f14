/*
 * Checks that UpdaterWorker.Prepare reports an error naming the install folder, with an exit code
 * other than 0 or 1, until the app's executable is in that folder.
 */
using System.IO;
using OneCommanderUpdater;
using Xunit;

public class UpdaterWorkerTests
{
	[Fact]
	public void PrepareNeedsTheAppsExecutableInTheInstallFolder()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		UpdaterWorker worker = new UpdaterWorker(folder);

		PortableUpdate missing = worker.Prepare(false);
		Assert.Contains(folder, missing.Error);
		Assert.NotEqual(0, missing.ExitCode);
		Assert.NotEqual(1, missing.ExitCode);

		// An empty file is enough, so only the file's presence matters.
		File.WriteAllText(Path.Combine(folder, "OneCommander.exe"), "");
		Assert.True(string.IsNullOrEmpty(worker.Prepare(false).Error));
		Directory.Delete(folder, true);
	}
}
