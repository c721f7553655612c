using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sbPopper.Tests
{
	/// <summary>
	/// A stand-in from stubs/ run as its own process, as start.sh runs it, with its output kept.
	/// The player addresses are those that start.sh gives its namespace, where the tests run.
	/// </summary>
	class Peer : IDisposable
	{
		public const string Player1 = "10.44.0.2";
		public const string Player2 = "10.44.0.3";

		private Process mProcess;
		private List<string> mLines = new List<string>();
		private string mURL;

		public static Peer LastFM()
		{
			return new Peer("LastFM.exe", "", null);
		}

		public static Peer Player(string name, string address, params string[] songs)
		{
			return new Peer("SoundBridge.exe", "\"" + name + "\" " + address + " \"" + string.Join("\" \"", songs) + "\"",
				"http://" + address + ":8080/description.xml");
		}

		private Peer(string exe, string args, string url)
		{
			mURL = url;
			string dir = Path.GetDirectoryName(typeof(Peer).Assembly.Location);
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\" " + args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			mProcess = Process.Start(info);
			mProcess.OutputDataReceived += (sender, e) => { lock (mLines) { if (e.Data != null) { mLines.Add(e.Data); } } };
			mProcess.BeginOutputReadLine();
			Wait.Until(() => Has("stand-in"));
		}

		public bool Has(string line)
		{
			lock (mLines)
			{
				return mLines.Exists(l => l.Contains(line));
			}
		}

		public void Dispose()
		{
			mProcess.Kill();
			mProcess.WaitForExit();
			// The program drops a player whose connection ends, so the next test can add it anew.
			Wait.Until(() => { lock (sbMonitor.mSoundBridgeList) { return (mURL == null) || !sbMonitor.mSoundBridgeList.ContainsKey(mURL); } });
		}
	}

	static class Wait
	{
		public static void Until(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(100);
			}
		}
	}
}
