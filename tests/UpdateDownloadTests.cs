/*
 * Tests UpdateDownload against an HttpListener on a loopback port that serves fixed bodies from
 * files, keyed by request path. The tests cover reading the release version and refusing other
 * text, reading a checksum, and downloading and verifying a random 300,000-byte package to a
 * temporary path. They also cover deleting that file when its hash does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OneCommanderUpdater;
using Xunit;

/// <summary>
/// Serves the release files from a small HTTP server on 127.0.0.1.
/// </summary>
public class UpdateDownloadTests : IDisposable
{
	private readonly HttpListener listener = new HttpListener();
	private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
	private readonly HttpClient httpClient = new HttpClient();
	private readonly string address;
	private readonly byte[] package = RandomNumberGenerator.GetBytes(300_000);
	private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");

	public UpdateDownloadTests()
	{
		// Port 0 lets the OS choose a free port; the listener is stopped again so HttpListener can
		// bind the same port.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
		free.Stop();
		listener.Prefixes.Add(address);
		listener.Start();
		// The leading space and CRLF check that the version text is trimmed before parsing.
		files["/version.txt"] = Encoding.ASCII.GetBytes(" 3.41.0.0\r\n");
		files["/bad.txt"] = Encoding.ASCII.GetBytes("<html>not found</html>");
		// Lowercase hex, two spaces and a file name, in the style of sha256sum output; the test
		// compares it without regard to case.
		files["/package.sha256"] = Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant() + "  package.zip\n");
		files["/package.zip"] = package;
		// Serve runs in the background and is not awaited; it answers one request per loop.
		Task.Run(Serve);
	}

	private async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context = await listener.GetContextAsync();
			using HttpListenerResponse response = context.Response;
			// AbsolutePath keeps its leading slash, which matches the dictionary keys.
			byte[] body = files[context.Request.Url!.AbsolutePath];
			response.ContentLength64 = body.Length;
			await response.OutputStream.WriteAsync(body);
		}
	}

	public void Dispose()
	{
		// Closing the listener makes IsListening false, which stops the Serve loop.
		listener.Close();
		File.Delete(path);
	}

	private Uri Uri(string name) => new Uri(address + name);

	[Fact]
	public async Task ReadsTheVersionAndRefusesOtherText()
	{
		Assert.Equal(new Version(3, 41, 0, 0), await UpdateDownload.GetReleaseVersion(httpClient, Uri("version.txt"), CancellationToken.None));
		InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownload.GetReleaseVersion(httpClient, Uri("bad.txt"), CancellationToken.None));
		// The error message must name the URL that returned the bad text.
		Assert.Contains(Uri("bad.txt").ToString(), error.Message);
	}

	[Fact]
	public async Task DownloadsAndVerifiesThePackage()
	{
		string checksum = await UpdateDownload.GetReleaseChecksum(httpClient, Uri("package.sha256"), CancellationToken.None);
		Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), checksum, ignoreCase: true);
		List<string> status = new List<string>();

		// The returned stream must read back the exact package bytes from its current position.
		using (FileStream archive = await UpdateDownload.GetVerifiedArchive(httpClient, Uri("package.zip"), path, checksum, status.Add, CancellationToken.None))
		{
			MemoryStream copy = new MemoryStream();
			archive.CopyTo(copy);
			Assert.Equal(package, copy.ToArray());
		}
		// The last status report shows the download complete.
		Assert.Contains("100%", status[^1]);
	}

	[Fact]
	public async Task RefusesAndDeletesADamagedPackage()
	{
		// The checksum has the right length but does not match, so the method must throw and
		// remove the downloaded file.
		await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownload.GetVerifiedArchive(httpClient, Uri("package.zip"), path, new string('0', 64), _ => { }, CancellationToken.None));
		Assert.False(File.Exists(path));
	}
}
