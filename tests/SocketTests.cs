/*
 * Drives each socket kind against a TcpListener of the test's own on a port the system picks, and
 * checks connect codes, an echo, close reasons and sends after close. Each Caller gets a fresh
 * DRADAVIOClient. The Caller's handlers only record what they get. The client runs handlers from
 * Update, so every wait goes through Pump, which calls Update in a loop on the test thread. The
 * recorded fields are therefore only read and written on that one thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using DRADAVIO.Client;
using Xunit;

namespace WELRIFEN.Tests
{
	/// <summary>
	/// Each socket kind, created and driven through the client as a caller does, against a loopback
	/// listener of the test's own.
	/// </summary>
	public class SocketTests
	{
		class Caller
		{
			public DRADAVIOClient client = new DRADAVIOClient();
			public ITCPSocket socket;
			/// <summary>
			/// Stays null until the connect handler runs, which is how the waits tell that the
			/// connect has finished.
			/// </summary>
			public int? connectCode;
			public string received = string.Empty;
			public List<int> closeReasons = new List<int>();

			public Caller(bool noLock)
			{
				socket = noLock ? client.CreateTCPSocket_NoLock() : client.CreateTCPSocket();
				socket.SetOnConnected((s, context, errorCode) => connectCode = errorCode, null);
				// Appends the whole read stream on each receive, and the echo test waits for
				// exactly the sent text.
				socket.SetOnReceived((s, context) => received += Encoding.ASCII.GetString(s.GetReadStream().GetByteArray()), null);
				socket.SetOnClose((s, disconnectReason, context) => closeReasons.Add(disconnectReason), null);
			}

			// The caller's main loop, until done holds or five seconds pass.
			public void Pump(Func<bool> done)
			{
				Stopwatch watch = Stopwatch.StartNew();
				while (!done() && watch.ElapsedMilliseconds < 5000)
				{
					client.Update();
					Thread.Sleep(1);
				}
				// Asserting after the loop makes a timeout fail the test instead of hanging it or
				// letting it pass.
				Assert.True(done());
			}

			public int Connect(string host, int port)
			{
				// True is required before waiting for the handler's code, which is 0 for
				// ConnectError_Ok.
				Assert.True(socket.Connect(host, port));
				Pump(() => connectCode != null);
				return connectCode.Value;
			}
		}

		static TcpListener Listen(IPAddress address, int port)
		{
			TcpListener listener = new TcpListener(address, port);
			listener.Start();
			return listener;
		}

		static int Port(TcpListener listener)
		{
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SentTextComesBackAndCloseReportsItsReasonOnce(bool noLock)
		{
			// Port 0 lets the system choose a free port, which Port reads back.
			TcpListener listener = Listen(IPAddress.Loopback, 0);
			Caller caller = new Caller(noLock);
			Assert.Equal(0, caller.Connect("127.0.0.1", Port(listener)));
			using (Socket peer = listener.AcceptSocket())
			{
				byte[] text = Encoding.ASCII.GetBytes("hello");
				Assert.True(caller.socket.Send(text, 0, (uint)text.Length));
				byte[] buffer = new byte[64];
				// The peer echoes back exactly the bytes it got in one Receive.
				peer.Send(buffer, 0, peer.Receive(buffer), SocketFlags.None);
				caller.Pump(() => caller.received == "hello");

				caller.socket.Close(77);
				// The second Close must not add a second reason to the list.
				caller.socket.Close(78);
				// A zero-byte Receive shows that the close reached the peer as an orderly
				// shutdown.
				Assert.Equal(0, peer.Receive(buffer));
				// The pause and one more Update drain anything the worker threads queued after the
				// close, and the list must still hold only 77.
				Thread.Sleep(50);
				caller.client.Update();
				Assert.Equal(new List<int> { 77 }, caller.closeReasons);
				Assert.False(caller.socket.Send(text, 0, (uint)text.Length));
			}
			listener.Stop();
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PeerClosingReports1130251(bool noLock)
		{
			TcpListener listener = Listen(IPAddress.Loopback, 0);
			Caller caller = new Caller(noLock);
			Assert.Equal(0, caller.Connect("127.0.0.1", Port(listener)));
			listener.AcceptSocket().Close();
			caller.Pump(() => caller.closeReasons.Count > 0);
			// The reason reported for a close by the peer is pinned to this number.
			Assert.Equal(new List<int> { 1130251 }, caller.closeReasons);
			listener.Stop();
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CloseWhileConnectingEndsTheConnect(bool noLock)
		{
			TcpListener listener = Listen(IPAddress.Loopback, 0);
			Caller caller = new Caller(noLock);
			Assert.True(caller.socket.Connect("127.0.0.1", Port(listener)));
			// Close comes before any Update has run: the pending connect must still report a
			// nonzero code, and no close reason is reported.
			caller.socket.Close(5);
			caller.Pump(() => caller.connectCode != null);
			Assert.NotEqual(0, caller.connectCode.Value);
			Assert.False(caller.socket.Send(new byte[1], 0, 1));
			Assert.Empty(caller.closeReasons);
			listener.Stop();
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LocalhostConnectsAndAPortWithNothingListeningGives2(bool noLock)
		{
			TcpListener listener = Listen(IPAddress.Loopback, 0);
			int port = Port(listener);
			// Where localhost resolves to ::1, the socket connects there instead.
			TcpListener listenerV6 = new TcpListener(IPAddress.IPv6Loopback, port);
			try
			{
				// Start fails where IPv6 is unavailable or the port is taken there; the failure is
				// ignored, and the IPv4 listener still serves the connect.
				listenerV6.Start();
			}
			catch (SocketException)
			{
			}
			Assert.Equal(0, new Caller(noLock).Connect("localhost", port));

			listener.Stop();
			listenerV6.Stop();
			// With both listeners stopped nothing accepts on the port, so the connect reports 2,
			// ConnectError_SocketException.
			Assert.Equal(2, new Caller(noLock).Connect("127.0.0.1", port));
		}
	}
}
