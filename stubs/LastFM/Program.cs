// Stand-in for the Last.fm desktop client (a host program, not rebuilt): listens where the
// client takes its player plug-ins' commands, prints each command line and answers OK.
// Usage: mono LastFM.exe
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace LastFM
{
	class Program
	{
		static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 33367);
			listener.Start();
			Console.WriteLine("Last.fm stand-in on " + listener.LocalEndpoint);
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					Console.WriteLine(new StreamReader(stream).ReadLine());
					StreamWriter writer = new StreamWriter(stream);
					writer.Write("OK\n");
					writer.Flush();
				}
			}
		}
	}
}
