using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;

namespace sbPopper
{
	/// <summary>
	/// Player plug-in link to the Last.fm desktop client. Each call opens a TCP connection to the
	/// client on this machine, writes one command line and reads its one-line reply. A client that
	/// is not running or answers other than OK is only traced.
	/// </summary>
	class LastFMClient
	{
		const int Port = 33367;

		// DATA
		private string mPluginId = string.Empty;

		public void Init(string pluginId)
		{
			mPluginId = pluginId;
			Send("INIT c=" + mPluginId);
		}

		public void Start(string artist, string title, string album, string mbid, int lengthSeconds, string path)
		{
			Send("START c=" + mPluginId + "&a=" + Escape(artist) + "&t=" + Escape(title) + "&b=" + Escape(album) +
				"&m=" + Escape(mbid) + "&l=" + lengthSeconds.ToString() + "&p=" + Escape(path));
		}

		public void Pause() { Send("PAUSE c=" + mPluginId); }
		public void Resume() { Send("RESUME c=" + mPluginId); }
		public void Stop() { Send("STOP c=" + mPluginId); }
		public void Term() { Send("TERM c=" + mPluginId); }

		// '&' separates the fields, so one inside a value is doubled.
		private static string Escape(string s)
		{
			return (s == null) ? string.Empty : s.Replace("&", "&&");
		}

		private void Send(string command)
		{
			try
			{
				using (TcpClient client = new TcpClient("127.0.0.1", Port))
				{
					NetworkStream stream = client.GetStream();
					byte[] data = Encoding.UTF8.GetBytes(command + "\n");
					stream.Write(data, 0, data.Length);
					string reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
					if (reply != "OK")
					{
						Trace.TraceError("LastFMClient - {0} - reply: {1}", command, reply);
					}
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("LastFMClient - {0} - {1}", command, e.Message);
			}
		}
	}
}
