using System;

namespace WELRIFEN
{
	/// <summary>
	/// What both socket kinds offer their caller; the nested types are shared by their connect and
	/// receive paths.
	/// </summary>
	public abstract class ITCPSocket
	{
		public delegate void TCPSocketConnectEventHandler(ITCPSocket socket, object context, int errorCode);

		public delegate void TCPSocketEventHandler(ITCPSocket socket, object context);

		public delegate void TCPSocketCloseEventHandler(ITCPSocket socket, int disconnectReason, object context);

		public delegate void OnConnectCallback(object s, int errorCode, int socketError, string errorMsg, string stackTrace);

		public enum ErrorCode
		{
			TCPSocketErrCode_Success = 0,
		}

		/// <summary>
		/// Filled on a worker thread and queued; the main loop passes its fields to
		/// onConnectedCallback. socket_ is the Socket that tried to connect, or the IPHostEntry
		/// after name resolution.
		/// </summary>
		public class ConnectResult
		{
			public OnConnectCallback onConnectedCallback;
			public object socket_;
			public int errorCode;
			public int socketErrorCode;
			public string errorMessage;
			public string stackTrace;
		}

		public abstract bool Connect(string ip, int port);

		public abstract bool Send(byte[] byteArray, uint offset, uint length);

		public abstract void SetData(object data);

		public abstract object GetData();

		public abstract string GetLocalEndPoint();

		public abstract string GetRemoteEndPoint();

		public abstract WELRIFENStream GetReadStream();

		public abstract void SetOnConnected(TCPSocketConnectEventHandler callback, object context);

		public abstract void SetOnReceived(TCPSocketEventHandler callback, object context);

		public abstract void SetOnClose(TCPSocketCloseEventHandler callback, object context);

		public abstract void SetOnNetworkError(TCPSocketEventHandler callback, object context);

		public abstract bool Close(int disconnectReason);
	}
}
