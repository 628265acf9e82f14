/*
 * Tests PortableUpdate against a temporary install folder that holds an old app.dll, using an
 * in-memory zip package that replaces that file and adds lib/added.dll. xUnit runs the constructor
 * before each test, so every test gets a fresh folder and package, and Dispose deletes the folder
 * afterwards. The tests check that Apply installs the package, and that a new instance can detect
 * and undo an Apply that was cut off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using OneCommanderUpdater;
using Xunit;

public class PortableUpdateTests : IDisposable
{
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	private readonly MemoryStream package = new MemoryStream();

	public PortableUpdateTests()
	{
		File.WriteAllText(Path.Combine(folder, "app.dll"), "old");
		using ZipArchive zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true);
		// A directory entry with no content; the expected progress total of 2 shows it is not
		// counted as a file.
		zip.CreateEntry("lib/");
		using (StreamWriter writer = new StreamWriter(zip.CreateEntry("app.dll").Open())) writer.Write("new");
		using (StreamWriter writer = new StreamWriter(zip.CreateEntry("lib/added.dll").Open())) writer.Write("added");
	}

	public void Dispose() => Directory.Delete(folder, true);

	private string Read(string name) => File.ReadAllText(Path.Combine(folder, name));

	[Fact]
	public void ApplyReplacesAndAddsFiles()
	{
		List<(int, int)> progress = new List<(int, int)>();
		string? contentWhenPrepared = null;
		PortableUpdate update = new PortableUpdate(folder);

		// The third callback reads app.dll while it still says "old", which proves it runs before
		// any file is replaced.
		update.Apply(package, (processed, total) => progress.Add((processed, total)), () => contentWhenPrepared = Read("app.dll"));

		Assert.Equal("old", contentWhenPrepared);
		Assert.Equal("new", Read("app.dll"));
		Assert.Equal("added", Read("lib/added.dll"));
		Assert.Equal((2, 2), progress[^1]);
		Assert.False(update.NeedsRecovery);
		// A successful Apply leaves no UpdateBackup folder behind.
		Assert.False(Directory.Exists(Path.Combine(folder, "UpdateBackup")));
	}

	[Fact]
	public void RecoverUndoesACutOffApply()
	{
		// Cut off once every file is written, before the update is marked finished.
		Action<int, int> cutOff = (processed, total) => { if (processed == total) throw new IOException("cut off"); };
		// The exception leaves the update unfinished on disk, so a fresh instance on the next line
		// must find that state from the folder alone.
		Assert.Throws<IOException>(() => new PortableUpdate(folder).Apply(package, cutOff, () => { }));
		PortableUpdate update = new PortableUpdate(folder);
		Assert.True(update.NeedsRecovery);

		update.Recover();

		Assert.Equal("old", Read("app.dll"));
		Assert.False(File.Exists(Path.Combine(folder, "lib/added.dll")));
		Assert.False(Directory.Exists(Path.Combine(folder, "UpdateBackup")));
		Assert.False(update.NeedsRecovery);
	}

	[Fact]
	public void RetryIoRetriesThenRethrows()
	{
		int runs = 0;
		// Two IOExceptions are retried and the third run succeeds.
		PortableUpdate.RetryIo(() => { if (++runs < 3) throw new IOException(); });
		Assert.Equal(3, runs);
		// Other exception types are not retried and reach the caller.
		Assert.Throws<UnauthorizedAccessException>(() => PortableUpdate.RetryIo(() => throw new UnauthorizedAccessException()));
	}
}
