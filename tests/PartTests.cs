using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using Xunit;

namespace sbPopper.Tests
{
	public class PartTests
	{
		[Fact]
		public void QueueTermReleasesABlockedDequeue()
		{
			mtQueue<string> queue = new mtQueue<string>();
			string got = "nothing yet";
			Thread waiter = new Thread(() => got = queue.Dequeue());
			waiter.Start();
			// Gives the waiter time to block inside Dequeue, so Term has to wake it rather than
			// find an ended queue.
			Thread.Sleep(200);
			queue.Term();
			Assert.True(waiter.Join(5000));
			// Dequeue after Term returns default(T), which is null for string.
			Assert.Null(got);
		}

		[Fact]
		public void LastFMClientIsQuietWithoutTheClientAndDoublesAmpersands()
		{
			LastFMClient client = new LastFMClient();
			client.Init("sbPopper");
			using (Peer lastfm = Peer.LastFM())
			{
				client.Start("Simon & Garfunkel", "Cecilia", "Bridge", "", 175, "");
				// The single ampersand in the artist reaches the client doubled, and the empty
				// mbid and path leave their fields empty.
				Wait.Until(() => lastfm.Has("START c=sbPopper&a=Simon && Garfunkel&t=Cecilia&b=Bridge&m=&l=175&p="));
			}
		}

		[Fact]
		public void LogHasTheEnvironmentAndAPlayerThatRefuses()
		{
			const string url = "http://127.0.0.1/";
			sbLogger.Enable(true);
			try
			{
				// Nothing listens on port 4444 here. The monitor drops the player, then traces why.
				sbMonitor.Create("Nobody", url).Connect();
				Wait.Until(() => { lock (sbMonitor.mSoundBridgeList) { return !sbMonitor.mSoundBridgeList.ContainsKey(url); } });
				// Gives the monitor's trace time to reach the log file before logging is turned
				// off.
				Thread.Sleep(500);
			}
			finally
			{
				sbLogger.Enable(false);
			}
			string log = File.ReadAllText("sbLogger.log");
			Assert.Contains("Start of sbLogger", log);
			Assert.Contains("Error: 0 : sbMonitor: ReceiverThread", log);
		}

		[Fact]
		public void RefreshFindsAPlayerThatCameUpLater()
		{
			sbFinder finder = new sbFinder();
			List<string> found = new List<string>();
			finder.OnFoundSoundBridge += (sender, name, url) => { lock (found) { found.Add(name + " " + url); } };
			finder.Start();
			try
			{
				// The player comes up after finder.Start, so only the Reset search can find it.
				using (Peer.Player("Den", Peer.Player1, "One|First|Band|200000"))
				{
					finder.Reset();
					Wait.Until(() => { lock (found) { return found.Contains("Den http://" + Peer.Player1 + ":8080/description.xml"); } });
				}
			}
			finally
			{
				finder.Term();
			}
		}

		[Fact]
		public void MonitorReportsTheSongStateChangesAndSkip()
		{
			using (Peer.Player("Den", Peer.Player1, "One|First|Band|200000", "Two|First|Band|100000"))
			{
				List<string> seen = new List<string>();
				Func<string, bool> Seen = s => { lock (seen) { return seen.Contains(s); } };
				sbMonitor sb = sbMonitor.Create("Den", "http://" + Peer.Player1 + ":8080/description.xml");
				sb.OnResponse += (sender, m, command, results) =>
				{
					lock (seen)
					{
						seen.Add(command + " " + results["title"] + "|" + results["album"] + "|" + results["artist"] + "|" +
							results["trackLengthMS"] + results["value"]);
					}
				};
				sb.Connect();
				Wait.Until(() => Seen("GetCurrentSongInfo One|First|Band|200000"));
				sb.Pause();
				Wait.Until(() => Seen("GetTransportState |||pause"));
				sb.Play();
				Wait.Until(() => Seen("GetTransportState |||resume"));
				sb.Skip();
				Wait.Until(() => Seen("GetCurrentSongInfo Two|First|Band|100000"));
				sb.Stop();
				Wait.Until(() => Seen("GetTransportState |||stop"));
			}
		}
	}
}
