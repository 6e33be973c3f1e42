using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IronStar.Launcher;

internal sealed class Updater : IDisposable
{
	private readonly Places places;
	private readonly HttpClient http;

	public readonly string Site;

	public Updater(Places places, string site, string user, string password)
	{
		this.places = places;
		// Paths such as "downloads/latest.json" are appended straight onto Site, so it must end in
		// a slash.
		Site = site.EndsWith("/") ? site : site + "/";
		// The client itself never times out; each call brings its own token instead: a fixed 20
		// seconds for the check, a stall timer for the download.
		this.http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
		this.http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
			"Basic",
			Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
		this.http.DefaultRequestHeaders.UserAgent.ParseAdd("IronStarLauncher/" + typeof(Updater).Assembly.GetName().Version);
	}

	public string Installed
	{
		get
		{
			try
			{
				var file = Path.Combine(places.Game, "current.txt");
				if (!File.Exists(file)) return null;
				var version = File.ReadAllText(file).Trim();
				// A build counts as installed only while its executable is still there, so a
				// half-removed folder reads as nothing installed.
				return File.Exists(GameExe(version)) ? version : null;
			}
			catch (Exception) { return null; }
		}
	}

	public string GameExe(string version) => Path.Combine(places.Game, version, "Iron Star", "IronStar.exe");

	public async Task<(Answer, Latest, string)> Ask()
	{
		// One 20-second budget covers both the list and its signature together, not each request
		// separately.
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
		try
		{
			var index = await http.GetAsync(Site + "downloads/latest.json", timeout.Token);
			if (index.StatusCode == HttpStatusCode.Unauthorized) return (Answer.BadLogin, null, "That username and password didn't work.");
			if (!index.IsSuccessStatusCode) return (Answer.Failed, null, "The server answered " + (int)index.StatusCode + " " + index.ReasonPhrase + ".");
			var json = await index.Content.ReadAsByteArrayAsync();

			var sig = await http.GetAsync(Site + "downloads/latest.json.sig", timeout.Token);
			// A missing signature or one that is not base64 stays null and is left for
			// Signing.Verifies to judge.
			byte[] signature = null;
			if (sig.IsSuccessStatusCode)
			{
				try { signature = Convert.FromBase64String((await sig.Content.ReadAsStringAsync()).Trim()); }
				catch (FormatException) { }
			}
			// The raw bytes are checked before anything is parsed, so an unsigned list is never
			// read at all.
			if (!Signing.Verifies(json, signature))
				return (Answer.Failed, null, "The server's build is not signed with Iron Star's key, so it was not installed. Tell whoever sent you the game.");

			var list = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(json));
			var latest = new Latest
			{
				Version = (string)list["version"],
				File = (string)list["file"],
				Bytes = Convert.ToInt64(list["bytes"]),
				Sha256 = ((string)list["sha256"]).ToLowerInvariant(),
			};
			// The version becomes a folder name under places.Game, so characters that are invalid
			// in a file name are turned away.
			if (string.IsNullOrEmpty(latest.Version) || latest.Version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				return (Answer.Failed, null, "The server named a build this launcher cannot use.");

			var installed = Installed;
			// A downgrade is refused only when both versions parse; if either does not, the
			// offered build is accepted.
			if (installed != null && Version.TryParse(installed, out var current) && Version.TryParse(latest.Version, out var offered) && offered < current)
				return (Answer.Failed, null, "The server offers build " + latest.Version + ", older than the " + installed + " you have, so it was not installed.");

			return (Answer.Ok, latest, null);
		}
		catch (HttpRequestException e) { return (Answer.NoServer, null, "Can't reach the server (" + Inner(e).Message + ")."); }
		catch (OperationCanceledException) { return (Answer.NoServer, null, "Can't reach the server: it did not answer."); }
		catch (Exception e) when (e is KeyNotFoundException or InvalidCastException or ArgumentException or InvalidOperationException)
		{ return (Answer.Failed, null, "The server's list of builds is not one this launcher understands."); }
	}

	public async Task Install(Latest latest, IProgress<long> progress)
	{
		Directory.CreateDirectory(places.Game);
		var part = Path.Combine(places.Game, "download.part");
		try
		{
			await Download(latest, part, progress);

			var final = Path.Combine(places.Game, latest.Version);
			// Unpacking goes into a side folder, and the executable check runs before the move. A
			// broken archive therefore never ends up under the version's own name.
			var work = final + ".unpacking";
			if (Directory.Exists(work)) Directory.Delete(work, true);
			ZipFile.ExtractToDirectory(part, work);

			if (!File.Exists(Path.Combine(work, "Iron Star", "IronStar.exe")))
				throw new UpdateException("The download has no game in it.");

			if (Directory.Exists(final)) Directory.Delete(final, true);
			Directory.Move(work, final);

			// current.txt is written last, so it only ever names a folder that finished unpacking.
			File.WriteAllText(Path.Combine(places.Game, "current.txt"), latest.Version);
			Log.Write("installed " + latest.Version);
		}
		catch (UpdateException) { throw; }
		catch (IOException e) { throw new UpdateException("Could not install it: " + e.Message); }
		catch (UnauthorizedAccessException e) { throw new UpdateException("Could not install it: " + e.Message); }
		catch (InvalidDataException) { throw new UpdateException("The download is not a zip this launcher can open."); }
		finally
		{
			try { File.Delete(part); } catch (Exception) { }
		}

		// This sits outside the try, so old builds are removed only after an install succeeds. It
		// walks folders only, so the download.part file in the same place is never touched.
		ForgetOthers(latest.Version);
	}

	private async Task Download(Latest latest, string part, IProgress<long> progress)
	{
		// This is the one request with no end: a connection that hung half way would leave the window on
		// "Downloading..." forever. A break of a minute, measured from the last byte, ends it.
		using var stalled = new CancellationTokenSource(TimeSpan.FromSeconds(60));

		HttpResponseMessage reply;
		try { reply = await http.GetAsync(Site + latest.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token); }
		catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
		{ throw new UpdateException("Can't reach the server to download it."); }

		using (reply)
		using (stalled.Token.Register(() => reply.Dispose()))
		{
			if (reply.StatusCode == HttpStatusCode.Unauthorized) throw new UpdateException("The server turned the login away for the download.");
			if (!reply.IsSuccessStatusCode) throw new UpdateException("The server answered " + (int)reply.StatusCode + " for the download.");

			using (var from = await reply.Content.ReadAsStreamAsync())
			using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
			using (var sha = SHA256.Create())
			{
				var buffer = new byte[64 * 1024];
				long done = 0;
				try
				{
					while (true)
					{
						var n = await from.ReadAsync(buffer, 0, buffer.Length);
						if (n <= 0) break;
						// Each chunk that arrives pushes the deadline another 60 seconds out. A
						// slow but moving download never stalls; only a full minute with no bytes
						// does.
						stalled.CancelAfter(TimeSpan.FromSeconds(60));
						await to.WriteAsync(buffer, 0, n);
						sha.TransformBlock(buffer, 0, n, null, 0);
						done += n;
						progress?.Report(done);
					}
				}
				catch (Exception e) when (e is not UpdateException)
				{ throw new UpdateException(stalled.IsCancellationRequested ? "The download stalled." : "The download broke off (" + Inner(e).Message + ")."); }
				// A zero-length final block closes the hash over everything passed to
				// TransformBlock.
				sha.TransformFinalBlock(buffer, 0, 0);

				// A byte count of zero or less in the list skips the size check; the checksum is
				// still enforced.
				if (latest.Bytes > 0 && done != latest.Bytes) throw new UpdateException("The download came out the wrong size: try again.");
				if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != latest.Sha256) throw new UpdateException("The download came out damaged (its checksum is wrong): try again.");
			}
		}
	}

	private void ForgetOthers(string keep)
	{
		foreach (var dir in Directory.GetDirectories(places.Game))
		{
			// The match ignores case, as Windows folder names do.
			if (string.Equals(Path.GetFileName(dir), keep, StringComparison.OrdinalIgnoreCase)) continue;
			try { Directory.Delete(dir, true); Log.Write("removed " + Path.GetFileName(dir)); }
			catch (Exception e) { Log.Write("could not remove " + Path.GetFileName(dir) + ": " + e.Message); }
		}
	}

	/// <summary>
	/// HttpClient wraps the useful cause, such as a socket or DNS error, several levels deep; this
	/// returns the innermost exception.
	/// </summary>
	private static Exception Inner(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }

	public void Dispose() { http.Dispose(); }
}
