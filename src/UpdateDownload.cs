using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace OneCommanderUpdater
{
	/// <summary>
	/// Reads the release version and checksum, and downloads the update package.
	/// </summary>
	public static class UpdateDownload
	{
		public static async Task<Version> GetReleaseVersion(HttpClient httpClient, Uri uri, CancellationToken token)
		{
			string text = await httpClient.GetStringAsync(uri, token);
			if (!Version.TryParse(text.Trim(), out Version? version))
			{
				throw new InvalidDataException("The release version read from " + uri + " is not a version.");
			}
			return version;
		}

		/// <summary>
		/// The file holds the hash alone or, as sha256sum writes it, followed by the file name.
		/// </summary>
		public static async Task<string> GetReleaseChecksum(HttpClient httpClient, Uri uri, CancellationToken token)
		{
			string text = await httpClient.GetStringAsync(uri, token);
			string hash = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
			if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
			{
				throw new InvalidDataException("The checksum read from " + uri + " is not a SHA-256 hash.");
			}
			return hash;
		}

		/// <summary>
		/// Writes the package to the path while hashing it, and returns the file open at its start
		/// once the hash matches. The file is deleted when the download fails.
		/// </summary>
		public static async Task<FileStream> GetVerifiedArchive(HttpClient httpClient, Uri uri, string path, string expectedSha256, Action<string> status, CancellationToken token)
		{
			using HttpResponseMessage response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();
			long? length = response.Content.Headers.ContentLength;
			FileStream file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
			try
			{
				using IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
				using Stream download = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
				byte[] buffer = new byte[81920];
				long received = 0;
				long lastPercent = -1;
				int read;
				while ((read = await download.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
				{
					await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
					sha256.AppendData(buffer, 0, read);
					received += read;
					// Reported once each time the whole percent changes, when the length is known.
					long percent = length > 0 ? received * 100 / length.Value : lastPercent;
					if (percent != lastPercent)
					{
						lastPercent = percent;
						status("Downloading the update: " + percent + "%");
					}
				}

				if (!Convert.ToHexString(sha256.GetHashAndReset()).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidDataException("The downloaded update is damaged: its SHA-256 checksum doesn't match " + uri + ".");
				}
				file.Position = 0;
				return file;
			}
			catch
			{
				file.Dispose();
				File.Delete(path);
				throw;
			}
		}
	}
}
