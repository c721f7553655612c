// Stand-in for a Roku SoundBridge network music player (a device, not rebuilt). It answers SSDP
// searches, serves its UPnP device description and speaks the player's shell on port 4444, as
// far as sbPopper uses them, and prints each shell command it gets.
// Usage: mono SoundBridge.exe <friendly name> <IPv4 address> <title|album|artist|lengthMS>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Intel.UPNP;

namespace SoundBridge
{
	class Program
	{
		const int DescriptionPort = 8080;
		static readonly IPAddress Multicast = IPAddress.Parse("239.255.255.250");

		static string mName;
		static IPAddress mAddress;
		static List<string[]> mSongs = new List<string[]>();
		static int mSong = 0;
		static string mState = "Play";

		static void Main(string[] args)
		{
			mName = args[0];
			mAddress = IPAddress.Parse(args[1]);
			for (int i = 2; i < args.Length; ++i)
			{
				mSongs.Add(args[i].Split('|'));
			}

			Socket ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			ssdp.Bind(new IPEndPoint(IPAddress.Any, 1900));
			ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Multicast, mAddress));
			TcpListener description = new TcpListener(mAddress, DescriptionPort);
			description.Start();
			TcpListener shell = new TcpListener(mAddress, 4444);
			shell.Start();
			new Thread(() => Serve(description, Describe)) { IsBackground = true }.Start();
			new Thread(() => Serve(shell, Shell)) { IsBackground = true }.Start();
			Console.WriteLine("SoundBridge stand-in \"" + mName + "\" on " + mAddress);

			byte[] buffer = new byte[4096];
			while (true)
			{
				EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				int n = ssdp.ReceiveFrom(buffer, ref sender);
				HTTPMessage search = HTTPMessage.ParseByteArray(buffer, 0, n);
				string st = search.GetTag("ST");
				if ((search.Directive == "M-SEARCH") &&
					((st == "urn:schemas-upnp-org:device:MediaRenderer:1") || (st == "upnp:rootdevice") || (st == "ssdp:all")))
				{
					HTTPMessage reply = new HTTPMessage();
					reply.Directive = "HTTP/1.1";
					reply.DirectiveObj = "200 OK";
					reply.AddTag("LOCATION", "http://" + mAddress + ":" + DescriptionPort + "/description.xml");
					reply.AddTag("ST", st);
					reply.AddTag("USN", "uuid:" + mName + "::" + st);
					ssdp.SendTo(reply.RawPacket, sender);
				}
			}
		}

		static void Serve(TcpListener listener, Action<TcpClient> handler)
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => { using (client) { try { handler(client); } catch (IOException) { } } }) { IsBackground = true }.Start();
			}
		}

		static void Describe(TcpClient client)
		{
			StreamReader reader = new StreamReader(client.GetStream());
			while (!string.IsNullOrEmpty(reader.ReadLine()))
			{
			}
			// A UPnP description here holds only deviceType and friendlyName; a real device's
			// description also carries the fields the UPnP device architecture requires, such as
			// manufacturer, modelName and UDN.
			string xml = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
				"<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>" +
				System.Security.SecurityElement.Escape(mName) + "</friendlyName></device></root>";
			byte[] body = Encoding.UTF8.GetBytes(xml);
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " +
				body.Length + "\r\nConnection: close\r\n\r\n");
			client.GetStream().Write(head, 0, head.Length);
			client.GetStream().Write(body, 0, body.Length);
		}

		static void Shell(TcpClient client)
		{
			StreamReader reader = new StreamReader(client.GetStream());
			StreamWriter writer = new StreamWriter(client.GetStream());
			writer.Write("SoundBridge> ");
			writer.Flush();
			string command;
			while ((command = reader.ReadLine()) != null)
			{
				Console.WriteLine(mName + ": " + command);
				lock (mSongs)
				{
					switch (command)
					{
						case "mmc":
							writer.Write("roku: ready\r\n");
							break;
						case "GetCurrentSongInfo":
							string[] song = mSongs[mSong];
							if (mState != "Stop")
							{
								writer.Write(command + ": title: " + song[0] + "\r\n" + command + ": album: " + song[1] + "\r\n" +
									command + ": artist: " + song[2] + "\r\n" + command + ": trackLengthMS: " + song[3] + "\r\n");
							}
							writer.Write(command + ": OK\r\n");
							break;
						case "GetTransportState":
							writer.Write(command + ": " + mState + "\r\n");
							break;
						case "GetVolume":
							// The volume is fixed at 50 and no command changes it, unlike a real
							// player, whose volume follows its setting.
							writer.Write(command + ": 50\r\n");
							break;
						case "Play":
						case "Pause":
						case "Stop":
							mState = command;
							writer.Write(command + ": OK\r\n");
							break;
						case "Next":
							mSong = (mSong + 1) % mSongs.Count;
							writer.Write("Skip: OK\r\n");
							break;
					}
					writer.Flush();
				}
			}
		}
	}
}
