using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace sbPopper.Tests
{
	/// <summary>
	/// The tray program on the test's X display, its menu and window worked as a user works them.
	/// </summary>
	public class TrayTests
	{
		[Fact]
		public void TrayShowsSongsFollowsTheChosenPlayerAndExits()
		{
			// Clearing the saved player means no player is chosen before the menu click below.
			Properties.Settings settings = new Properties.Settings();
			settings.DefaultPlayerFriendlyName = string.Empty;
			settings.Save();
			using (Peer lastfm = Peer.LastFM())
			using (Peer den = Peer.Player("Den", Peer.Player1, "One|First|Band|200000"))
			using (Peer hall = Peer.Player("Hall", Peer.Player2, "Three|Second|Group|300000", "Four|Second|Group|400000"))
			{
				// As Program.Main starts it.
				Main main = null;
				string firstTip = null;
				// The tooltip is read right after Start, before any player can have been found.
				Thread ui = new Thread(() => { main = new Main(); main.Start(); firstTip = Icon(main).Text; Application.Run(); });
				// Windows Forms needs a single-threaded apartment for its UI thread.
				ui.SetApartmentState(ApartmentState.STA);
				ui.Start();

				// Both players' songs reach Last.fm; trackLengthMS 200000 becomes l=200 seconds.
				Wait.Until(() => lastfm.Has("START c=sbPopper&a=Band&t=One&b=First&m=&l=200&p=") &&
					lastfm.Has("START c=sbPopper&a=Group&t=Three&b=Second&m=&l=300&p="));
				Assert.Equal("Looking for Soundbridge devices...", firstTip);
				Assert.True(lastfm.Has("INIT c=sbPopper"));
				// Which player the tooltip shows is not fixed, so either song is accepted, each as
				// title, album and artist on separate lines.
				Assert.Contains(OnUi(main, () => Icon(main).Text), new string[] { "One\r\nFirst\r\nBand", "Three\r\nSecond\r\nGroup" });

				// Choosing Hall must check its item and save its name as the default.
				OnUi(main, () => MenuItem(main, "Hall").PerformClick());
				Assert.True(OnUi(main, () => ((ToolStripMenuItem)MenuItem(main, "Hall")).Checked));
				Assert.Equal("Hall", new Properties.Settings().DefaultPlayerFriendlyName);

				// Skip goes to the chosen player only: Hall moves from Three to Four, and Den
				// never gets Next.
				OnUi(main, () => MenuItem(main, "S&kip").PerformClick());
				Wait.Until(() => OnUi(main, () => Icon(main).Text) == "Four\r\nSecond\r\nGroup");
				Assert.False(den.Has("Den: Next"));

				OnUi(main, () => MenuItem(main, "P&ause").PerformClick());
				Wait.Until(() => lastfm.Has("PAUSE c=sbPopper"));
				OnUi(main, () => MenuItem(main, "S&top").PerformClick());
				// After Stop the tooltip falls back to the program's name.
				Wait.Until(() => lastfm.Has("STOP c=sbPopper") && (OnUi(main, () => Icon(main).Text) == "sbPopper"));

				OnUi(main, () => MenuItem(main, "E&xit").PerformClick());
				// Exit must end Application.Run so the UI thread finishes.
				Assert.True(ui.Join(10000));
				Assert.False(Icon(main).Visible);
				Wait.Until(() => lastfm.Has("TERM c=sbPopper"));
			}
		}

		[Fact]
		public void MenuListsTwoPlayersOfOneNameOnce()
		{
			// Two monitors share a name but differ in URL.
			sbMonitor.Create("Twin", "http://twin/1");
			sbMonitor.Create("Twin", "http://twin/2");
			Main main = new Main();
			try
			{
				Assert.NotNull(MenuItem(main, "Twin"));
				int twins = 0;
				foreach (ToolStripItem item in Field<ContextMenuStrip>(main, "contextMenuStrip1").Items)
				{
					twins += (item.Text == "Twin") ? 1 : 0;
				}
				Assert.Equal(1, twins);
			}
			finally
			{
				main.Dispose();
				// The static player list outlives the test, so it is emptied for the tests that
				// follow.
				sbMonitor.mSoundBridgeList.Clear();
			}
		}

		[Fact]
		public void OptionsOkStoresTheStartupChoiceAndCancelDoesNot()
		{
			Main main = new Main();
			try
			{
				CheckBox startup = Field<CheckBox>(main, "cbStartup");
				CheckBox popup = Field<CheckBox>(main, "cbPopup");
				// Open shows the options window, whose checkboxes are changed below.
				MenuItem(main, "&Open").PerformClick();
				startup.Checked = true;
				popup.Checked = false;
				// Apply hides the window, writes the Run entry with the entry assembly's path and
				// saves the popup choice.
				Field<Button>(main, "btnApply").PerformClick();
				Assert.False(main.Visible);
				Assert.Equal(Assembly.GetEntryAssembly().Location, RunEntry());
				Assert.False(new Properties.Settings().EnablePopup);

				MenuItem(main, "&Open").PerformClick();
				Assert.True(startup.Checked);
				startup.Checked = false;
				// Cancel drops the change, so reopening shows the stored choice still checked.
				Field<Button>(main, "btnCancel").PerformClick();
				MenuItem(main, "&Open").PerformClick();
				Assert.True(startup.Checked);

				startup.Checked = false;
				popup.Checked = true;
				Field<Button>(main, "btnApply").PerformClick();
				// Applying with startup unchecked removes the Run value.
				Assert.Null(RunEntry());
				Assert.True(new Properties.Settings().EnablePopup);
			}
			finally
			{
				main.Dispose();
			}
		}

		// Opened anew for each look: under Mono a key held open misses what another handle stored and closed.
		private static object RunEntry()
		{
			using (RegistryKey run = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
			{
				return run.GetValue("sbPopper");
			}
		}

		private static T Field<T>(Main main, string name)
		{
			// Reads a private instance field by name; a renamed field gives a null FieldInfo and
			// the test fails there.
			return (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
		}

		private static NotifyIcon Icon(Main main)
		{
			return Field<NotifyIcon>(main, "appNotifyIcon");
		}

		/// <summary>
		/// Opens the tray menu, as a right click on the icon does, and returns the item of that text.
		/// </summary>
		private static ToolStripItem MenuItem(Main main, string text)
		{
			ContextMenuStrip menu = Field<ContextMenuStrip>(main, "contextMenuStrip1");
			// Calling the Opening handler rebuilds the menu from the current players, as it does
			// before the menu shows.
			typeof(Main).GetMethod("contextMenuStrip1_Opening", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(main, new object[] { menu, new CancelEventArgs() });
			foreach (ToolStripItem item in menu.Items)
			{
				if (item.Text == text)
				{
					return item;
				}
			}
			// No item of that text gives null.
			return null;
		}

		/// <summary>
		/// Runs f on the program's UI thread, as the program's own callbacks run; a UI thread that
		/// does not answer fails the test.
		/// </summary>
		private static T OnUi<T>(Main main, Func<T> f)
		{
			// BeginInvoke queues f on the thread that owns the form.
			IAsyncResult result = main.BeginInvoke(f);
			Assert.True(result.AsyncWaitHandle.WaitOne(10000), "the UI thread does not answer");
			// EndInvoke hands back f's return value.
			return (T)main.EndInvoke(result);
		}

		private static void OnUi(Main main, Action f)
		{
			OnUi(main, () => { f(); return true; });
		}
	}
}
