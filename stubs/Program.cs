// Stand-in for the game server, which is not rebuilt here: it listens on 127.0.0.1 at the port
// given on the command line, writes back every byte it reads, and closes a connection when its
// peer closes it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GameServerStub
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("echo server stand-in listening on " + listener.LocalEndpoint);
			while (true)
			{
				Socket peer = listener.AcceptSocket();
				Task.Run(() => Echo(peer));
			}
		}

		static void Echo(Socket peer)
		{
			using (peer)
			{
				byte[] buffer = new byte[1024];
				try
				{
					int bytes;
					while ((bytes = peer.Receive(buffer)) > 0)
					{
						peer.Send(buffer, 0, bytes, SocketFlags.None);
					}
				}
				catch (SocketException e)
				{
					Console.WriteLine(peer.RemoteEndPoint + ": " + e.Message);
				}
			}
		}
	}
}
