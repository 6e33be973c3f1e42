using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The windows share one display and one message loop, and the site its ports: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IronStar.Launcher.Tests
{
	static class Harness
	{
		public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

		public static string Scratch()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ironstar-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>A site address where nothing answers.</summary>
		public static string NoSite() { return "http://127.0.0.1:" + FreePort() + "/"; }

		/// <summary>Runs the built launcher as the game or a player would, and returns its exit code.</summary>
		public static int Launch(params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args)) {UseShellExecute = false};
			start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Repo, "stubs", "bin");
			using (Process launcher = Process.Start(start))
			{
				Assert.True(launcher.WaitForExit(60000));
				return launcher.ExitCode;
			}
		}

		/// <summary>A zip holding the given entries, each with a little content.</summary>
		public static byte[] Zip(params string[] entries)
		{
			using (MemoryStream bytes = new MemoryStream())
			{
				using (ZipArchive zip = new ZipArchive(bytes, ZipArchiveMode.Create))
					foreach (string entry in entries)
						using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
							writer.Write("build");
				return bytes.ToArray();
			}
		}

		/// <summary>Puts a build in place as an earlier install would have left it, and returns its game.</summary>
		public static string Installed(Places places, string version, string game)
		{
			string exe = Path.Combine(places.Game, version, "Iron Star", "IronStar.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(exe));
			File.WriteAllText(exe, game);
			File.WriteAllText(Path.Combine(places.Game, "current.txt"), version);
			return exe;
		}
	}

	/// <summary>The site stand-in in stubs/, started on a free port over a scratch folder, with the one
	/// login ann:secret.</summary>
	sealed class Site : IDisposable
	{
		public readonly string Url;
		readonly string folder = Harness.Scratch();
		readonly Process server;

		public Site()
		{
			File.WriteAllText(Path.Combine(folder, "users"), "ann:secret\n");
			Directory.CreateDirectory(Path.Combine(folder, "www", "downloads"));
			int port = Harness.FreePort();
			Url = "http://127.0.0.1:" + port + "/";
			server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"",
				Path.Combine(Harness.Repo, "stubs", "game_site.py"), port, Path.Combine(folder, "www"), Path.Combine(folder, "users"))) {UseShellExecute = false});
			for (int i = 0; ; i++)
				try { new TcpClient("127.0.0.1", port).Close(); return; }
				catch (SocketException) when (i < 100) { Thread.Sleep(100); }
		}

		public void Put(string path, byte[] data) { File.WriteAllBytes(Path.Combine(folder, "www", path), data); }

		public void Dispose() { server.Kill(); server.WaitForExit(); }
	}

	/// <summary>A LauncherForm as Program makes it, shown on the one thread that runs every window here
	/// (under Mono, a message loop that has ended leaves the next one's awaits unanswered).</summary>
	sealed class Window : IDisposable
	{
		static readonly Control Loop = StartLoop();
		public LauncherForm Form;
		readonly ManualResetEventSlim closed = new ManualResetEventSlim();

		static Control StartLoop()
		{
			Control loop = null;
			ManualResetEventSlim ready = new ManualResetEventSlim();
			Thread thread = new Thread(delegate ()
			{
				loop = new Control();
				loop.CreateControl();
				ready.Set();
				Application.Run();
			}) {IsBackground = true};
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.Wait();
			return loop;
		}

		public Window(Places places, string site)
		{
			ManualResetEventSlim shown = new ManualResetEventSlim();
			Loop.Invoke((MethodInvoker)delegate
			{
				Form = new LauncherForm(places, site);
				Form.Shown += delegate { shown.Set(); };
				Form.FormClosed += delegate { closed.Set(); };
				Form.Show();
			});
			Assert.True(shown.Wait(30000));
		}

		public T Field<T>(string name)
		{
			return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
		}

		public void Do(Action<Window> act) { Form.Invoke((MethodInvoker)delegate { act(this); }); }

		public void Until(Func<Window, bool> done)
		{
			for (DateTime end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
			{
				bool ok = false;
				Do(w => ok = done(w));
				if (ok)
					return;
				Assert.True(DateTime.Now < end, "the window never got there");
			}
		}

		public bool Closed { get { return closed.Wait(30000); } }

		public void Dispose()
		{
			if (!closed.IsSet)
				Loop.Invoke((MethodInvoker)Form.Close);
		}
	}
}
