using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IronStar.Launcher
{
	//One window: the wordmark, one thing that is happening, one bar that is moving, and nothing else.
	sealed class LauncherForm : Form
	{
		static readonly Color Back = Color.FromArgb(14, 16, 19);
		static readonly Color Raised = Color.FromArgb(29, 32, 37);
		static readonly Color Ink = Color.FromArgb(232, 232, 228);
		static readonly Color Muted = Color.FromArgb(154, 160, 166);
		static readonly Color Accent = Color.FromArgb(232, 163, 61);
		static readonly Color Wrong = Color.FromArgb(255, 138, 128);

		readonly Places places;
		readonly string site;
		readonly Label status;
		readonly Label error;
		readonly Bar bar;
		readonly Panel signIn;
		readonly TextBox user;
		readonly TextBox password;
		readonly Button signInButton;
		readonly Button retry;
		readonly LinkLabel signOut;

		/// <summary>
		/// Set for the whole of Run, so a second click or Enter while a check or download is under
		/// way starts nothing.
		/// </summary>
		bool working;

		public LauncherForm(Places places, string site)
		{
			this.places = places;
			this.site = site;

			Text = "Iron Star";
			AutoScaleDimensions = new SizeF(96f, 96f);
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(520, 300);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = Back;
			ForeColor = Ink;
			Font = new Font("Segoe UI", 10f);

			//The wordmark, as on every other page.
			Controls.Add(new Label {
				Text = "IRON STAR",
				Font = new Font("Segoe UI", 26f, FontStyle.Bold),
				AutoSize = true,
				Location = new Point(24, 16)
			});
			Controls.Add(new Panel {BackColor = Accent, Location = new Point(28, 70), Size = new Size(120, 4)});
			Controls.Add(new Label {Text = "Network test", ForeColor = Muted, AutoSize = true, Location = new Point(28, 80)});

			status = new Label {Location = new Point(28, 122), Size = new Size(464, 44), Font = new Font("Segoe UI", 11f)};
			bar = new Bar {Location = new Point(28, 172), Size = new Size(464, 8)};
			Controls.Add(status);
			Controls.Add(bar);

			//The sign-in form sits where the status is, and only shows when it has to.
			signIn = new Panel {Location = new Point(28, 108), Size = new Size(464, 130), Visible = false};
			signIn.Controls.Add(new Label {Text = "Username", AutoSize = true, Location = new Point(0, 8)});
			user = Field(new Point(96, 4), false);
			signIn.Controls.Add(user);
			signIn.Controls.Add(new Label {Text = "Password", AutoSize = true, Location = new Point(0, 46)});
			password = Field(new Point(96, 42), true);
			signIn.Controls.Add(password);
			signInButton = Action("Sign in", new Point(362, 4), new Size(102, 64));
			// The async delegate makes the click handler async void, so an exception that escapes
			// SignIn is not caught here.
			signInButton.Click += async delegate { await SignIn(); };
			signIn.Controls.Add(signInButton);
			error = new Label {ForeColor = Wrong, Location = new Point(96, 78), Size = new Size(368, 44)};
			signIn.Controls.Add(error);
			//The page that makes the login: the same one you would find on the site.
			LinkLabel signUp = new LinkLabel {
				Text = "Sign up", AutoSize = true, Location = new Point(0, 84),
				LinkColor = Accent, ActiveLinkColor = Ink
			};
			signUp.LinkClicked += delegate {
				try
				{
					Process.Start(new ProcessStartInfo(site.TrimEnd('/') + "/signup.html") {UseShellExecute = true});
				}
				catch (Exception x)
				{
					error.Text = "Open " + site.TrimEnd('/') + "/signup.html in your browser (" + x.Message + ").";
				}
			};
			signIn.Controls.Add(signUp);
			Controls.Add(signIn);
			AcceptButton = signInButton;

			retry = Action("Retry", new Point(392, 248), new Size(100, 34));
			retry.Visible = false;
			retry.Click += async delegate { await Again(); };
			Controls.Add(retry);

			signOut = new LinkLabel
			{
				Text = "Sign out",
				AutoSize = true,
				Location = new Point(28, 258),
				LinkColor = Muted,
				ActiveLinkColor = Accent,
				Visible = false
			};
			// This deletes the saved file first, so the next start also asks. ShowSignIn keeps
			// what is typed in the fields.
			signOut.LinkClicked += delegate { LoginStore.Forget(places); ShowSignIn(""); };
			Controls.Add(signOut);

			Controls.Add(new Label
			{
				Text = "launcher " + typeof(LauncherForm).Assembly.GetName().Version.ToString(3),
				ForeColor = Muted, AutoSize = true, Font = new Font("Segoe UI", 8.5f), Location = new Point(28, 280)
			});
		}

		static TextBox Field(Point at, bool secret)
		{
			return new TextBox
			{
				Location = at, Size = new Size(250, 28), BackColor = Raised, ForeColor = Ink,
				BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret, Font = new Font("Segoe UI", 11f)
			};
		}

		static Button Action(string text, Point at, Size size)
		{
			Button button = new Button {
				Text = text, Location = at, Size = size, FlatStyle = FlatStyle.Flat,
				BackColor = Raised, ForeColor = Ink, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
			};
			button.FlatAppearance.BorderColor = Accent;
			button.FlatAppearance.MouseOverBackColor = Color.FromArgb(44, 48, 55);
			return button;
		}

		/// <summary>
		/// This is async void, because the form must be on screen before its status can be seen
		/// changing.
		/// </summary>
		protected override async void OnShown(EventArgs e)
		{
			base.OnShown(e);
			await Again();
		}

		//What happens when the form is (re)opened: with a login in hand, check the server and, if
		//there is a newer build, take it on the way to the game; with nothing in hand, ask.
		async Task Again()
		{
			string user, password;
			if (LoginStore.TryLoad(places, out user, out password))
				await Run(user, password, false);
			else
				ShowSignIn("");
		}

		/// <summary>Shows the sign-in form instead of the status, with the reason underneath if there
		/// is one (the first time, there is none, because nothing has gone wrong yet).</summary>
		public void ShowSignIn(string why)
		{
			signIn.Visible = true;
			status.Visible = bar.Visible = retry.Visible = signOut.Visible = false;
			error.Text = why;
			// Focus goes to the first empty field, so a remembered username leaves the cursor in
			// the password.
			signInButton.Enabled = user.Enabled = password.Enabled = true;
			(user.Text.Length == 0 ? user : password).Focus();
		}

		async Task SignIn()
		{
			// Enter reaches here through AcceptButton even while a run is going.
			if (working)
				return;

			//Said here rather than found out later, because the answer there is the same words.
			if (user.Text.Trim().Length == 0 || password.Text.Length == 0)
			{
				error.Text = "Both, please: your username and password. No login yet? Sign up.";
				return;
			}

			signInButton.Enabled = user.Enabled = password.Enabled = false;
			error.Text = "";
			// The username is trimmed but the password is not, because spaces can be part of a
			// password.
			await Run(user.Text.Trim(), password.Text, true);
		}

		async Task Run(string user, string password, bool signingIn)
		{
			working = true;
			try
			{
				Busy("Checking for a new build...");

				using (Updater updater = new Updater(places, site, user, password))
				{
					(Answer answer, Latest latest, string why) = await updater.Ask();
					// Only read latest when why is null, because on every other answer there may
					// be no build to name.
					Log.Write("asked: " + answer + (why != null ? ", " + why : ", latest " + latest.Version
						+ ", installed " + (updater.Installed ?? "none")));

					// The answer never depends on signingIn, so a saved login that is refused is
					// deleted as well.
					if (answer == Answer.BadLogin)
					{
						//The old login is no use: forget it, and ask again.
						LoginStore.Forget(places);
						ShowSignIn(why);
						return;
					}

					//No answer, or an answer we cannot read: with a game already here, play it rather than
					//stand in the way of someone who came to play; with nothing here at all, say what happened.
					if (answer != Answer.Ok)
					{
						string have = updater.Installed;
						// A login just typed is never played on: its failure goes back to the
						// sign-in form, and the login is not saved.
						if (have != null && !signingIn)
						{
							Say(why + " Starting the build you have, " + have + ".");
							// Two seconds so the reason can be read before the window closes.
							await Task.Delay(2000);
							Start(updater, have);
							return;
						}

						if (signingIn)
						{
							ShowSignIn(why);
							return;
						}

						Fail(why);
						return;
					}

					//The login worked, so it is worth keeping for next time.
					if (signingIn)
						LoginStore.Save(places, user, password);

					// A plain string comparison, not an ordering: any difference, an older server
					// build included, installs the server's build.
					if (updater.Installed != latest.Version)
					{
						// The total is worked out once. For example, 52428800 bytes is "50",
						// giving " of 50 MB".
						string of = " of " + Mb(latest.Bytes) + " MB";
						Show("Downloading build " + latest.Version + "...", 0f);
						// Progress is made here on the UI thread, so its callback runs there and
						// may touch the labels.
						IProgress<long> progress = new Progress<long>(done =>
						{
							Show("Downloading build " + latest.Version + ": " + Mb(done) + of,
								latest.Bytes > 0 ? (float)done / latest.Bytes : 0f);
						});
						try
						{
							await updater.Install(latest, progress);
						}
						catch (UpdateException x)
						{
							// Only UpdateException is turned into a message; anything else leaves
							// Run unhandled.
							Log.Write("install failed: " + x.Message);
							Fail(x.Message);
							return;
						}
					}

					//There now, beside the game, so the shortcut on the desktop has something to start.
					Shortcuts.Ensure(places);

					// Reached both after an install and when the build was already current.
					Say("Build " + latest.Version + ". Starting Iron Star...");
					await Task.Delay(700);
					Start(updater, latest.Version);
				}
			}
			finally
			{
				working = false;
			}
		}

		void Start(Updater updater, string version)
		{
			string exe = updater.GameExe(version);
			try
			{
				Process.Start(new ProcessStartInfo(exe)
				{
					WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
					UseShellExecute = true
				});
				Log.Write("started build " + version);
				// Closing the only form ends Application.Run, and Main then returns 0.
				Close();
			}
			catch (Exception x)
			{
				Log.Write("could not start " + exe + ": " + x.Message);
				Fail("Could not start the game: " + x.Message);
			}
		}

		void Busy(string text)
		{
			// -1 is the bar's "do not know" value: a moving block, not a fill.
			Show(text, -1f);
		}

		void Show(string text, float share)
		{
			signIn.Visible = false;
			status.Visible = bar.Visible = true;
			retry.Visible = signOut.Visible = false;
			status.ForeColor = Ink;
			status.Text = text;
			bar.Share = share;
		}

		void Say(string text)
		{
			Show(text, 1f);
		}

		void Fail(string why)
		{
			signIn.Visible = false;
			status.Visible = retry.Visible = signOut.Visible = true;
			bar.Visible = false;
			status.ForeColor = Wrong;
			status.Text = why;
		}

		static string Mb(long bytes)
		{
			// Rounded to whole megabytes. For example, 1572864 bytes is 1.5, which shows as "2".
			return (bytes / 1048576.0).ToString("0");
		}
	}

	/// <summary>The progress line, drawn rather than a control, so it has the accent and nothing
	/// else: a thin track and a fill.</summary>
	sealed class Bar : Control
	{
		static readonly Color Track = Color.FromArgb(29, 32, 37);
		static readonly Color Fill = Color.FromArgb(232, 163, 61);

		readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer {Interval = 30};
		float share = -1f;
		float sweep;

		public Bar()
		{
			DoubleBuffered = true;
			timer.Tick += delegate
			{
				// The block is 0.3 wide and starts at -0.3, just off the left. At 1.0 it is just
				// off the right, so the sweep wraps at 1.3. That is about 87 ticks, some 2.6 s.
				sweep = (sweep + 0.015f) % 1.3f;
				Invalidate();
			};
		}

		public float Share
		{
			get { return share; }
			//-1 is not "almost nothing", it is "do not know": a moving block that says something is
			//still happening while the server is being spoken to and the size is not yet known.
			set
			{
				share = value;
				// The timer runs only while the share is unknown and the bar can be seen, so a
				// hidden bar costs nothing.
				timer.Enabled = share < 0 && Visible;
				Invalidate();
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			timer.Enabled = share < 0 && Visible;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			using (SolidBrush track = new SolidBrush(Track))
				e.Graphics.FillRectangle(track, ClientRectangle);

			using (SolidBrush fill = new SolidBrush(Fill))
			{
				if (share >= 0)
					e.Graphics.FillRectangle(fill, 0, 0, Width * Math.Min(1f, share), Height);
				else
					e.Graphics.FillRectangle(fill, Width * (sweep - 0.3f), 0, Width * 0.3f, Height);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
