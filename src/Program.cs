using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace IronStar.Launcher
{
	static class Program
	{
		//Where the site lives; the command line has the last word, for testing.
		public const string DefaultSite = "https://game-site.example/";

		[DllImport("user32.dll")] static extern bool SetProcessDPIAware();

		/// <summary>Exit codes, so the game can say something useful: 0 the build is there and up to
		/// date, 1 the login was refused, 2 no answer at all, 3 an answer, but not one there was any
		/// sense in.</summary>
		[STAThread]
		static int Main(string[] args)
		{
			string site = DefaultSite;
			string root = Places.DefaultRoot;
			string check = null;
			string picture = null;
			for (int i = 0; i < args.Length; i++)
			{
				// A flag given as the last argument, with no value, is ignored, as are unknown
				// arguments.
				string value = i + 1 < args.Length ? args[i + 1] : null;
				switch (args[i])
				{
					case "--site": if (value != null) { site = value; i++; } break;
					case "--root": if (value != null) { root = value; i++; } break;
					case "--check": if (value != null) { check = value; i++; } break;
					case "--picture": if (value != null) { picture = value; i++; } break;
				}
			}

			Places places = new Places(root);
			Log.To(places.LogFile);
			Log.Write("launcher " + typeof(Program).Assembly.GetName().Version + " started; site " + site);

			//The Exit option starts the launcher this way: there is no window, and the game wants an
			//answer, build or not.
			if (check != null)
				return Check(places, site, check);

			//Says it handles the screen's scaling itself, so the window is drawn at the size it is laid out.
			SetProcessDPIAware();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			LauncherForm form = new LauncherForm(places, site);

			//The picture: the real window, with the sign-in form showing, painted to a file
			//rather than the screen, so the image is the launcher and not a captured screen full of
			//whatever else happens to be open.
			if (picture != null)
				return Picture(form, picture);

			Application.Run(form);
			return 0;
		}

		/// <summary>
		/// Answers the game's Exit through the same check the launcher makes at the start: asks the
		/// server what the latest build is, fetches it if there is one, and exits. No window, because
		/// the game is still there waiting to find out.
		/// </summary>
		static int Check(Places places, string site, string login)
		{
			int separator = login.IndexOf(':');
			// Split at the first colon, so the password may contain colons. No colon, or an empty
			// username, gives 3.
			if (separator <= 0)
				return 3;

			using (Updater updater = new Updater(places, site, login.Substring(0, separator), login.Substring(separator + 1)))
			{
				(Answer answer, Latest latest, string why) = Task.Run(delegate { return updater.Ask(); }).GetAwaiter().GetResult();
				Log.Write("check: " + answer + (why != null ? ", " + why : ", latest " + latest.Version
					+ ", installed " + (updater.Installed ?? "none")));

				if (answer == Answer.BadLogin)
					return 1;
				if (answer == Answer.NoServer)
					return 2;
				if (answer != Answer.Ok)
					return 3;

				if (updater.Installed != latest.Version)
					try
					{
						// A null progress: there is nothing to show it on.
						Task.Run(delegate { return updater.Install(latest, null); }).GetAwaiter().GetResult();
					}
					catch (UpdateException x)
					{
						Log.Write("check: " + x.Message);
						return 3;
					}
				// Returns 0 both when a build was fetched and when the installed one was already
				// current.
				return 0;
			}
		}

		/// <summary>
		/// Shows the window where it is drawn, so its Show paints it, has it painted to a file and
		/// closes it. The window is placed where it cannot be seen: it needs to be shown to be drawn,
		/// but the picture is worth more than the flash of it on the screen.
		/// </summary>
		static int Picture(LauncherForm form, string file)
		{
			form.StartPosition = FormStartPosition.Manual;
			// Well off any screen, but still shown, because DrawToBitmap needs a created, laid-out
			// window.
			form.Location = new Point(-4000, -4000);
			form.ShowInTaskbar = false;
			form.Show();
			form.ShowSignIn("");
			// Lets the pending layout and paint messages run before the window is captured.
			Application.DoEvents();

			using (Bitmap image = new Bitmap(form.Width, form.Height))
			{
				form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height));
				image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
			}

			form.Close();
			return 0;
		}
	}
}
