// A caller of the library as a game would be: for each socket kind it connects to host and port,
// sends the text, prints what comes back, and closes, driving the client's Update as its main loop.
using System;
using System.Text;
using System.Threading;

using DRADAVIO.Client;
using WELRIFEN;

namespace Example
{
	public static class Program
	{
		const int CLOSE_REASON_DONE = 7;

		public static void Main(string[] args)
		{
			string host = args[0];
			int port = int.Parse(args[1]);
			byte[] text = Encoding.UTF8.GetBytes(args[2]);

			foreach (bool noLock in new bool[] { false, true })
			{
				DRADAVIOClient client = new DRADAVIOClient();
				ITCPSocket socket = noLock ? client.CreateTCPSocket_NoLock() : client.CreateTCPSocket();
				Console.WriteLine(socket.GetType().Name + ":");
				bool done = false;

				socket.SetOnConnected((s, context, errorCode) =>
				{
					Console.WriteLine("  connect: " + errorCode + ", " + s.GetLocalEndPoint() + " <-> " + s.GetRemoteEndPoint());
					if (errorCode != 0)
					{
						done = true;
						return;
					}
					Console.WriteLine("  send: " + s.Send(text, 0, (uint)text.Length));
				}, null);
				socket.SetOnReceived((s, context) =>
				{
					WELRIFENStream stream = s.GetReadStream();
					Console.WriteLine("  received: " + Encoding.UTF8.GetString(stream.GetByteArray(), 0, (int)stream.GetLength()));
					s.Close(CLOSE_REASON_DONE);
				}, null);
				socket.SetOnClose((s, disconnectReason, context) =>
				{
					Console.WriteLine("  close: " + disconnectReason);
					done = true;
				}, null);

				done = !socket.Connect(host, port);
				while (!done)
				{
					client.Update();
					Thread.Sleep(10);
				}
			}
		}
	}
}
