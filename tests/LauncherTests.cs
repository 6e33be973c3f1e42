/*
 * Tests the launcher at four levels: the built program run as a process and judged by exit code,
 * Updater called directly, LoginStore and Shortcuts on disk, and LauncherForm driven through the
 * Window harness. Each test gets its own scratch root through the places field, and any server is
 * a Site that serves only the files a test has put into it. Tests that need the server's answers
 * to change call Put between steps, so the order of those calls matters.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace IronStar.Launcher.Tests
{
	public class LauncherTests
	{
		/// <summary>
		/// A latest.json naming version 2.0; no signature is served for it unless a test puts one,
		/// so a good login still ends at the unsigned refusal.
		/// </summary>
		static readonly byte[] List = Encoding.UTF8.GetBytes("{\"version\":\"2.0\",\"file\":\"downloads/b.zip\",\"bytes\":1,\"sha256\":\"00\"}");
		/// <summary>
		/// Both messages are compared exactly, so any change to Updater's wording must be made here
		/// too.
		/// </summary>
		const string Refused = "That username and password didn't work.";
		const string NotSigned = "The server's build is not signed with Iron Star's key, so it was not installed. Tell whoever sent you the game.";

		/// <summary>
		/// xUnit makes a new instance for each test, so every test starts with an empty root.
		/// </summary>
		readonly Places places = new Places(Harness.Scratch());

		[Fact]
		public void CheckAnswersTheGameWithAnExitCode()
		{
			using (Site site = new Site())
			{
				// The launcher is run once per case, with root, site and login as separate
				// arguments.
				int Check(string at, string login) { return Harness.Launch("--root " + places.Root, "--site " + at, "--check " + login); }

				site.Put("downloads/latest.json", List);
				// Expected codes: 1 for a refused login, 3 when the list isn't signed, 2 when
				// nothing answers; "annsecret", with no colon, is expected to give the same 3.
				Assert.Equal(1, Check(site.Url, "ann:wrong"));
				Assert.Equal(3, Check(site.Url, "ann:secret"));
				Assert.Equal(3, Check(site.Url, "annsecret"));
				Assert.Equal(2, Check(Harness.NoSite(), "ann:secret"));
			}
		}

		[Fact]
		public async Task AskTurnsEachAnswerIntoOneThePlayerCanRead()
		{
			using (Site site = new Site())
			{
				async Task<(Answer, Latest, string)> Ask(string password, string at = null)
				{
					using (Updater updater = new Updater(places, at ?? site.Url, "ann", password))
						return await updater.Ask();
				}

				// Before the list is put, the site answers 404 and that status becomes the
				// player's message.
				Assert.Equal((Answer.Failed, null, "The server answered 404 File not found."), await Ask("secret"));
				site.Put("downloads/latest.json", List);
				// A wrong password is reported as BadLogin even though the list is also unsigned.
				Assert.Equal((Answer.BadLogin, null, Refused), await Ask("wrong"));
				Assert.Equal((Answer.Failed, null, NotSigned), await Ask("secret"));
				// The signature comes from a freshly made key rather than the game's key, so it
				// must still be refused as not signed.
				using (RSA other = RSA.Create())
					site.Put("downloads/latest.json.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(
						other.SignData(List, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
				Assert.Equal((Answer.Failed, null, NotSigned), await Ask("secret"));
				(Answer answer, _, string why) = await Ask("secret", Harness.NoSite());
				Assert.Equal(Answer.NoServer, answer);
				Assert.StartsWith("Can't reach the server", why);
			}
		}

		/// <summary>
		/// Keeps only the latest count, so the install test can check that the final report equals
		/// the build's full size.
		/// </summary>
		sealed class Seen : IProgress<long>
		{
			public long Last;
			public void Report(long done) { Last = done; }
		}

		/// <summary>
		/// Serves the build and describes it truthfully: its length and its SHA-256 as lowercase
		/// hex without dashes; tests then spoil one field.
		/// </summary>
		static Latest Offer(Site site, byte[] build)
		{
			site.Put("downloads/b.zip", build);
			using (SHA256 sha = SHA256.Create())
				return new Latest {Version = "2.0", File = "downloads/b.zip", Bytes = build.Length,
					Sha256 = BitConverter.ToString(sha.ComputeHash(build)).Replace("-", "").ToLowerInvariant()};
		}

		[Fact]
		public async Task InstallPutsTheBuildInPlaceOfTheOldOne()
		{
			// The earlier build 1.0 holds the text "old", so a later check can see it was replaced
			// or kept.
			Harness.Installed(places, "1.0", "old");
			using (Site site = new Site())
			using (Updater updater = new Updater(places, site.Url, "ann", "secret"))
			{
				byte[] build = Harness.Zip("Iron Star/IronStar.exe");
				Seen seen = new Seen();
				await updater.Install(Offer(site, build), seen);

				Assert.Equal("2.0", updater.Installed);
				Assert.Equal("2.0", File.ReadAllText(Path.Combine(places.Game, "current.txt")));
				Assert.Equal("build", File.ReadAllText(updater.GameExe("2.0")));
				Assert.Equal(build.Length, seen.Last);
				// After success the old version's folder and the partial download are both gone.
				Assert.False(Directory.Exists(Path.Combine(places.Game, "1.0")));
				Assert.False(File.Exists(Path.Combine(places.Game, "download.part")));
			}
		}

		/// <summary>
		/// Each fault is one way an install can fail: a hash other than the build's, a size one
		/// byte too big, bytes that are no zip, a zip without IronStar.exe, or a refused login.
		/// </summary>
		[Theory]
		[InlineData("checksum")]
		[InlineData("size")]
		[InlineData("not a zip")]
		[InlineData("no game")]
		[InlineData("refused")]
		public async Task AFailedInstallLeavesTheInstalledBuild(string fault)
		{
			Harness.Installed(places, "1.0", "old");
			using (Site site = new Site())
			using (Updater updater = new Updater(places, site.Url, "ann", fault == "refused" ? "wrong" : "secret"))
			{
				Latest latest = Offer(site, fault == "not a zip" ? Encoding.ASCII.GetBytes("build")
					: Harness.Zip(fault == "no game" ? "Iron Star/readme.txt" : "Iron Star/IronStar.exe"));
				if (fault == "checksum")
					latest.Sha256 = new string('0', 64);
				if (fault == "size")
					latest.Bytes++;

				// Each must throw UpdateException and leave 1.0 current and untouched, with no 2.0
				// folder or partial download behind.
				await Assert.ThrowsAsync<UpdateException>(() => updater.Install(latest, null));
				Assert.Equal("1.0", updater.Installed);
				Assert.Equal("old", File.ReadAllText(updater.GameExe("1.0")));
				Assert.False(Directory.Exists(Path.Combine(places.Game, "2.0")));
				Assert.False(File.Exists(Path.Combine(places.Game, "download.part")));
			}
		}

		[Fact]
		public void LoginStoreKeepsTheLoginUntilForgotten()
		{
			string user, password;
			// The colon and space in the password check that it survives being stored and read
			// back whole.
			LoginStore.Save(places, "ann", "se:cret word");
			Assert.True(LoginStore.TryLoad(places, out user, out password));
			Assert.Equal(("ann", "se:cret word"), (user, password));
			LoginStore.Forget(places);
			Assert.False(LoginStore.TryLoad(places, out user, out password));
		}

		[Fact]
		public void ShortcutsPutTheLauncherBesideTheGame()
		{
			Shortcuts.Ensure(places);
			// The launcher installed beside the game must be a byte-for-byte copy of the running
			// assembly.
			Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(places.InstalledLauncher));
		}

		[Fact]
		public void PictureIsTheWindowInAFile()
		{
			string file = Path.Combine(places.Root, "window.png");
			Assert.Equal(0, Harness.Launch("--root " + places.Root, "--picture " + file));
			using (Image image = Image.FromFile(file))
			using (LauncherForm form = new LauncherForm(places, Harness.NoSite()))
			{
				Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, image.RawFormat.Guid);
				// The picture must match the size of a form made with no reachable site.
				Assert.Equal(form.Size, image.Size);
			}
		}

		[Fact]
		public void WithNoLoginTheWindowAsksForBoth()
		{
			using (Window window = new Window(places, Harness.NoSite()))
			{
				window.Do(w => Assert.True(w.Field<Panel>("signIn").Visible));
				window.Do(w => { w.Field<TextBox>("user").Text = "ann"; w.Field<Button>("signInButton").PerformClick(); });
				window.Do(w => Assert.Equal("Both, please: your username and password. No login yet? Sign up.", w.Field<Label>("error").Text));
			}
		}

		[Fact]
		public void ARefusedLoginIsSaidAndNotKept()
		{
			// The saved password is wrong, so the window's first attempt is refused and the saved
			// login deleted.
			LoginStore.Save(places, "ann", "old");
			using (Site site = new Site())
			using (Window window = new Window(places, site.Url))
			{
				window.Until(w => w.Field<Label>("error").Text == Refused && w.Field<Panel>("signIn").Visible);
				Assert.False(File.Exists(places.LoginFile));
				window.Do(w =>
				{
					w.Field<TextBox>("user").Text = "ann";
					w.Field<TextBox>("password").Text = "wrong";
					w.Field<Button>("signInButton").PerformClick();
				});
				window.Until(w => w.Field<Label>("error").Text == Refused && w.Field<Panel>("signIn").Visible);
				Assert.False(File.Exists(places.LoginFile));
			}
		}

		[Fact]
		public void WithNoServerTheInstalledBuildIsPlayed()
		{
			string started = Path.Combine(places.Root, "started");
			string game = Harness.Installed(places, "1.0", "#!/bin/sh\necho played > \"" + started + "\"\n");
			// The script must be executable for the launcher to start it.
			Process.Start("chmod", "+x \"" + game + "\"").WaitForExit();
			LoginStore.Save(places, "ann", "secret");

			// With no server, the window is expected to start the installed build and close
			// itself.
			using (Window window = new Window(places, Harness.NoSite()))
				Assert.True(window.Closed);
			// The game runs apart from the test, so its file is awaited for up to five seconds.
			for (int i = 0; i < 50 && !File.Exists(started); i++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal("played\n", File.ReadAllText(started));
		}

		[Fact]
		public void WithNothingToPlayTheWindowSaysWhyAndCanSignOut()
		{
			LoginStore.Save(places, "ann", "secret");
			using (Window window = new Window(places, Harness.NoSite()))
			{
				window.Until(w => w.Field<Button>("retry").Visible && w.Field<LinkLabel>("signOut").Visible
					&& w.Field<Label>("status").Text.StartsWith("Can't reach the server"));
				window.Do(w =>
				{
					LinkLabel signOut = w.Field<LinkLabel>("signOut");
					// LinkLabel has no public way to click a link, so its protected handler is
					// called by reflection.
					typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
						.Invoke(signOut, new object[] {new LinkLabelLinkClickedEventArgs(signOut.Links[0])});
				});
				window.Do(w => Assert.True(w.Field<Panel>("signIn").Visible));
				Assert.False(File.Exists(places.LoginFile));
			}
		}
	}
}
