/*
 * Monitors one device per URL over TCP port 4444 and reports playback changes through events. A
 * static dictionary keyed by URL stops the same device from being monitored twice. Connect starts
 * a receiver thread that opens the socket, raises OnConnected, starts a sender thread and splits
 * the incoming UTF-8 text into lines for OnNewLine. Each poll reply queues the same query again,
 * and the sender thread drains that queue with delays, so the device is polled for as long as the
 * connection lasts. Play, Pause, Skip and Stop write at once under the same instance lock the
 * sender thread takes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace sbPopper
{
	class sbMonitor
	{
		private OnResponseDelegate mOnResponse;
		private OnConnectedDelegate mOnConnected;

		public delegate void OnResponseDelegate(Object sender, sbMonitor sb, String command,
												NameValueCollection results);
		public delegate void OnConnectedDelegate(Object sender, sbMonitor sb);

		/// <summary>
		/// Synchronized accessors on an instance event lock the instance, which is the same monitor
		/// used by SenderThread and Play, Pause, Skip and Stop.
		/// </summary>
		public event OnResponseDelegate OnResponse
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { mOnResponse += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { mOnResponse -= value; }
		}

		public event OnConnectedDelegate OnConnected
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { mOnConnected += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { mOnConnected -= value; }
		}

		/// <summary>
		/// mState starts as Unknown and changes only on GetTransportState replies.
		/// </summary>
		private enum eState
		{
			Unknown,
			Playing,
			Paused,
			Stopped
		};

		// DATA
		public static Dictionary<String, sbMonitor> mSoundBridgeList = new Dictionary<String, sbMonitor>();

		private Thread mSenderThread;
		private Thread mReceiverThread;
		private TcpClient client;
		private NetworkStream stream;
		private mtQueue<String> mSendQueue = new mtQueue<String>();
		public String mURL;
		public String mFriendlyName;
		private eState mState;
		/// <summary>
		/// These four collections are fixed payloads handed to OnResponse; mVolume is overwritten
		/// and reused for each report.
		/// </summary>
		private NameValueCollection mResume = new NameValueCollection();
		private NameValueCollection mPause = new NameValueCollection();
		private NameValueCollection mStop = new NameValueCollection();
		private NameValueCollection mVolume = new NameValueCollection();
		/// <summary>
		/// Collects attributes from one GetCurrentSongInfo reply until its OK line arrives.
		/// </summary>
		private NameValueCollection currentSong = new NameValueCollection();

		//
		// Public Functions
		//

		public static sbMonitor Create(String strFriendlyName, String strURL)
		{
			sbMonitor newsb = null;
			lock (mSoundBridgeList)
			{
				if (mSoundBridgeList.ContainsKey(strURL))
				{
					return (null);
				}

				mSoundBridgeList[strURL] = newsb = new sbMonitor(strFriendlyName, strURL);
			}
			return newsb;
		}

		/// <summary>
		/// Returns at once, and the connection is made on the receiver thread. The thread is a
		/// background thread, so it does not keep the process alive.
		/// </summary>
		public void Connect()
		{
			mReceiverThread = new Thread(new ParameterizedThreadStart(ReceiverThread));
			mReceiverThread.IsBackground = true;
			mReceiverThread.Name = "sbMonitorReceiver";
			mReceiverThread.Start(this);
		}

		/// <summary>
		/// Closing each client ends its receiver's read, and the Remove in the receiver's finally
		/// block then waits for this lock, so the dictionary is not changed during the loop.
		/// </summary>
		public static void Term()
		{
			lock (mSoundBridgeList)
			{
				foreach (KeyValuePair<string, sbMonitor> sb in mSoundBridgeList)
				{
					if (sb.Value.mSendQueue != null)
					{
						sb.Value.mSendQueue.Term();
					}
					if (sb.Value.client != null)
					{
						sb.Value.client.Close();
					}
				}
			}
		}

		//
		// Private Functions
		//

		private sbMonitor(String strFriendlyName, String strURL)
		{
			mURL = strURL;
			mFriendlyName = strFriendlyName;
			mResume.Add("value", "resume");
			mPause.Add("value", "pause");
			mStop.Add("value", "stop");
		}

		private void Remove()
		{
			lock (mSoundBridgeList)
			{
				if (mSoundBridgeList.ContainsKey(mURL))
				{
					mSoundBridgeList.Remove(mURL);
				}
			}
		}

		private static void ReceiverThread(Object obj)
		{
			sbMonitor sb = (sbMonitor)obj;

			try
			{
				// Only the host part of the URL is used, and the port is always 4444, whatever the
				// URL contains.
				sb.client = new TcpClient(new Uri(sb.mURL).DnsSafeHost, 4444);
				sb.stream = sb.client.GetStream();
			}
			catch (Exception e)
			{
				// Because the instance is removed here, OnConnected is never raised and no sender
				// thread is started for it.
				sb.Remove();
				sb.TE("sbMonitor: ReceiverThread: {0}", e.ToString());
				return;
			}

			try
			{
				// The handler runs on the receiver thread, before the sender thread exists.
				if (sb.mOnConnected != null)
				{
					sb.mOnConnected(Thread.CurrentThread, sb);
				}

				sb.mSenderThread = new Thread(new ParameterizedThreadStart(SenderThread));
				sb.mSenderThread.IsBackground = true;
				sb.mSenderThread.Name = "sbMonitorSender";
				sb.mSenderThread.Start(sb);

				// Sent directly instead of queued. OnNewLine answers the ready line by issuing the
				// first three polling queries.
				sb.Send("mmc\r\n");

				Byte[] data = new Byte[256];
				// The decoder keeps a character whose bytes are split across reads until the rest arrives.
				Decoder decoder = Encoding.UTF8.GetDecoder();
				// Sized to the most characters 256 bytes can decode to, so GetChars cannot
				// overflow it.
				Char[] chars = new Char[Encoding.UTF8.GetMaxCharCount(data.Length)];
				String residue = string.Empty;
				int bytes;
				do
				{
					bytes = sb.stream.Read(data, 0, data.Length);
					// Text left over from the previous read is prefixed. For example, a residue of
					// "GetVol" plus "ume: 40\n" yields the full line "GetVolume: 40".
					String responseData = residue + new String(chars, 0, decoder.GetChars(data, 0, bytes, chars, 0));
					while (responseData.Length > 0)
					{
						// Either CR or LF ends a line, so "a\r\nb\n" yields "a", an empty piece
						// that is skipped, and "b".
						int delim = responseData.IndexOfAny("\n\r".ToCharArray());
						if (delim == -1)
						{
							break; // no complete line yet
						}
						String oneLine = responseData.Substring(0, delim);
						responseData = responseData.Remove(0, delim + 1);
						if (oneLine.Length > 0) // we sometimes get \r\n sequences that we want to ignore
						{
							sb.OnNewLine(oneLine);
							sb.TI("Response received : {0}", oneLine);
						}
					}
					// Any text after the last line break waits here for the rest of its line.
					residue = responseData;
				} while (bytes > 0);
			}
			catch (Exception e)
			{
				sb.TE("sbMonitor: ReceiverThread: {0}", e.ToString());
			}
			finally
			{
				// Runs however the loop ends. Terminating the queue lets SenderThread leave its
				// loop.
				sb.Remove();
				sb.mSendQueue.Term();
				sb.stream.Close();
				sb.client.Close();
			}
		}

		/// <summary>
		/// Matches only "Command: attribute: value". For example, "GetCurrentSongInfo: title: X"
		/// with "title" stores currentSong["title"] = "X" and returns true, while "titles: X" fails
		/// the second delimiter check.
		/// </summary>
		private bool ParseAttribute(String strLine, String strCommand, String strResponse)
		{
			String t = strLine;

			// check start of line for command name
			if (!t.StartsWith(strCommand))
			{
				return false;
			}

			t = t.Substring(strCommand.Length);

			// check for delimiter
			if (!t.StartsWith(": "))
			{
				return false;
			}

			t = t.Substring(2);

			// check for attribute name
			if (!t.StartsWith(strResponse))
			{
				return false;
			}

			t = t.Substring(strResponse.Length);

			// check for delimiter
			if (!t.StartsWith(": "))
			{
				return false;
			}

			t = t.Substring(2);

			currentSong[strResponse] = t;
			return true;
		}

		/// <summary>
		/// Runs on the receiver thread. Each handled poll reply queues its own query again, so the
		/// three queries issued on the ready line keep cycling.
		/// </summary>
		private void OnNewLine(String strLine)
		{
			if (strLine == "SoundBridge> roku: ready")
			{
				Send("GetCurrentSongInfo\r\n");
				Send("GetTransportState\r\n");
				Send("GetVolume\r\n");
			}
			else if (ParseAttribute(strLine, "GetCurrentSongInfo", "title"))
			{
				// do nothing
			}
			else if (ParseAttribute(strLine, "GetCurrentSongInfo", "album"))
			{
				// do nothing
			}
			else if (ParseAttribute(strLine, "GetCurrentSongInfo", "artist"))
			{
				// do nothing
			}
			else if (ParseAttribute(strLine, "GetCurrentSongInfo", "trackLengthMS"))
			{
				// do nothing
			}
			else if ((strLine == "GetCurrentSongInfo: OK") && (mOnResponse != null))
			{
				// A fresh collection replaces the one just handed out, so the next reply's
				// attributes are not added to it. Without a subscribed handler, the OK line is
				// instead caught by the generic GetCurrentSongInfo branch below, which queues no
				// further query.
				mOnResponse(Thread.CurrentThread, this, "GetCurrentSongInfo", currentSong);
				currentSong = new NameValueCollection();
				mSendQueue.Enqueue("GetCurrentSongInfo\r\n");
			}
			else if (strLine == "GetCurrentSongInfo: GenericError")
			{
				mSendQueue.Enqueue("GetCurrentSongInfo\r\n");
			}
			else if (strLine.StartsWith("GetCurrentSongInfo: "))
			{
				// do nothing
			}
			else if (strLine.StartsWith("GetTransportState: "))
			{
				// 19 is the length of "GetTransportState: ".
				String result = strLine.Substring(19);
				switch (result)
				{
					// Resume is reported only on a change from Paused to Play. Pause and stop are
					// reported on any change into that state, including the first reply after
					// Unknown, and every reply other than Play or Pause counts as stopped.
					case "Play":
						if ((mState == eState.Paused) && (mOnResponse != null))
						{
							mOnResponse(Thread.CurrentContext, this, "GetTransportState", mResume);
						}
						mState = eState.Playing;
						break;
					case "Pause":
						if ((mState != eState.Paused) && (mOnResponse != null))
						{
							mOnResponse(Thread.CurrentContext, this, "GetTransportState", mPause);
						}
						mState = eState.Paused;
						break;
					default:
						if ((mState != eState.Stopped) && (mOnResponse != null))
						{
							mOnResponse(Thread.CurrentContext, this, "GetTransportState", mStop);
						}
						mState = eState.Stopped;
						break;
				}
				mSendQueue.Enqueue("GetTransportState\r\n");
			}
			else if (strLine.StartsWith("GetVolume: "))
			{
				// 11 is the length of "GetVolume: ". Volume is reported only while playing.
				String result = strLine.Substring(11);
				if ((mState == eState.Playing) && (mOnResponse != null))
				{
					mVolume["value"] = result;
					mOnResponse(Thread.CurrentContext, this, "GetVolume", mVolume);
				}
				mSendQueue.Enqueue("GetVolume\r\n");
			}
			else if (strLine.StartsWith("Play: "))
			{
				// do nothing
			}
			else if (strLine.StartsWith("Pause: "))
			{
				// do nothing
			}
			else if (strLine.StartsWith("Skip: "))
			{
				// do nothing
			}
			else if (strLine.StartsWith("Stop: "))
			{
				// do nothing
			}
		}

		private static void SenderThread(Object obj)
		{
			sbMonitor sb = (sbMonitor)obj;

			String s;
			try
			{
				// Empty or null items from Dequeue are skipped without sleeping.
				while (!sb.mSendQueue.mShutdown)
				{
					s = sb.mSendQueue.Dequeue();
					if (!String.IsNullOrEmpty(s))
					{
						lock (sb)
						{
							sb.Send(s);
						}
						// The delay shrinks as the queue grows: 0 items waiting gives 5000 ms, 1
						// gives 2500, 2 gives 1666, and 4 or more gives 1000.
						Thread.Sleep(Math.Max(1000, 5000 / (1 + sb.mSendQueue.Count)));
					}
				}
			}
			catch (Exception e)
			{
				sb.Remove();
				sb.TE("sbMonitor: SenderThread: {0}", e.ToString());
			}
		}

		/// <summary>
		/// These bypass the queue and the delay and are sent immediately; Skip sends "Next".
		/// </summary>
		public void Play() { lock (this) { Send("Play\r\n"); } }
		public void Pause() { lock (this) { Send("Pause\r\n"); } }
		public void Skip() { lock (this) { Send("Next\r\n"); } }
		public void Stop() { lock (this) { Send("Stop\r\n"); } }

		/// <summary>
		/// Requires a connected client, since client stays null until the receiver thread has
		/// connected.
		/// </summary>
		private void Send(String cmd)
		{
			Byte[] data = System.Text.Encoding.UTF8.GetBytes(cmd);
			NetworkStream stream = client.GetStream();
			stream.Write(data, 0, data.Length);
			TI("sbMonitor: Send: Sent: {0}", cmd.Replace("\r\n", ""));
		}

		private void TE(String format, params Object[] args)
		{
			Trace.TraceError(format, args);
		}
		private void TI(String format, params Object[] args)
		{
			Trace.TraceInformation(format, args);
		}
	}
}
