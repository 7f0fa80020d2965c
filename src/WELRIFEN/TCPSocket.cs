/*
 * Wraps a TCP socket behind ITCPSocket, using asynchronous connect and receive. Their completions
 * are not acted on where they finish: they are packed into result objects and pushed onto connect
 * and receive queues taken from the shared singleton's client. Connect either connects to a
 * literal address at once or first resolves a host name, preferring an IPv6 address. OnConnected
 * then records the endpoints, marks the socket Connected and starts a receive loop that re-arms
 * itself after each successful read. OnReceived turns receive results into onReceived_ calls or
 * into Close, and Close moves state_ back to Disconnected and raises onClose_; sending is
 * synchronous.
 */
using System;
using System.Net;
using System.Net.Sockets;

using DRADAVIO.Client;
using XDR.EVT;

namespace WELRIFEN
{
	public class TCPSocket : ITCPSocket
	{
		/// <summary>
		/// Only the success path of OnConnected sets Connected, and only Close sets it back to
		/// Disconnected; Send and Close branch on it, and OnReceived closes on errors only while it
		/// is Connected.
		/// </summary>
		enum SocketState
		{
			Connected,
			Disconnected
		}
		private SocketState state_ = SocketState.Disconnected;

		/// <summary>
		/// Returned by the endpoint getters and shown in logs until a connect succeeds.
		/// </summary>
		private const string NOT_CONNECTED = "NotConnected";

		Socket client_;

		/// <summary>
		/// Receives each successful chunk in OnReceived and is handed to onReceived_ through
		/// GetReadStream.
		/// </summary>
		WELRIFENStream readStream_ = new WELRIFENStream();

		/// <summary>
		/// Sized per socket from ReceiveBufferSize in InternalConnect and used only for the first
		/// receive; each later receive gets a fresh 1024-byte buffer from a new
		/// AsyncReceiveContext.
		/// </summary>
		byte[] readBuffer_;

		string strLocalEndPoint_ = NOT_CONNECTED;

		string strRemoteEndPoint_ = NOT_CONNECTED;

		/// <summary>
		/// Each handler is stored with a caller-supplied context object that is passed back
		/// unchanged whenever the handler is invoked.
		/// </summary>
		ITCPSocket.TCPSocketConnectEventHandler onConnected_;
		object onConnectedContext_;

		ITCPSocket.TCPSocketEventHandler onReceived_;
		object onReceivedContext_;

		ITCPSocket.TCPSocketCloseEventHandler onClose_;
		object onCloseContext_;

		ITCPSocket.TCPSocketEventHandler onNetworkError_;
		object onNetworkErrorContext_;

		/// <summary>
		/// Opaque value kept for SetData and GetData; nothing else in this class reads it.
		/// </summary>
		object data_;

		/// <summary>
		/// Supplies the logger and, through dradavioClient_, the connect and receive result queues
		/// that the static completion callbacks write to.
		/// </summary>
		Common.SingletonManager singletonInstance_;

		/// <summary>
		/// Holds the port across host-name resolution, because the lookup context carries no port;
		/// OnGetHostEntry reads it back.
		/// </summary>
		int remotePort_;

        internal TCPSocket(Common.SingletonManager singletonInstance)
        {
            this.singletonInstance_ = singletonInstance;
        }

        // 受信ステート
        internal enum ReceiveError
        {
            ReceiveError_Ok,
            ReceiveError_ReadStreamClosed,
            ReceiveError_Disconnected,
            ReceiveError_ArgumentNullException,
            ReceiveError_ArgumentOutOfRangeException,
            ReceiveError_ArgumentException,
            ReceiveError_ObjectDisposedException,
            ReceiveError_InvalidOperationException,
            ReceiveError_SocketException,
            ReceiveError_Exception,
            ReceiveError_InvalidReceiveBytes,
        }

        // 受信用情報
        internal class AsyncReceiveContext
        {
            public TCPSocket tcpSocket_;
            public Socket s_;
            public ReceiveResultQueue receiveResultQueue_;
            public const int BufferSize = 1024;
            public byte[] buffer = new byte[BufferSize];
        }

        /// <summary>
        /// Runs on the thread that completes the receive and touches no TCPSocket state: it turns
        /// the outcome into a ReceiveResult, enqueues it, and starts the next receive only on
        /// success.
        /// </summary>
        internal static void OnAsyncReceived(IAsyncResult result)
        {
            AsyncReceiveContext context = (AsyncReceiveContext)result.AsyncState;

            // コールバック達に送るリザルトキュー
            ReceiveResultQueue.ReceiveResult receiveResult = new ReceiveResultQueue.ReceiveResult();
            receiveResult.tcpSocket = context.tcpSocket_;
            // Starts as Ok with no data; the try block and each catch overwrite only the fields
            // they know.
            receiveResult.errorCode = (int)ReceiveError.ReceiveError_Ok;
            receiveResult.socketErrorCode = 0;
            receiveResult.errorMessage = string.Empty;
            receiveResult.bytes = 0;
            receiveResult.buffer = null;

            int bytesReceived = 0;

            try
            {
                bytesReceived = context.s_.EndReceive(result);

                receiveResult.bytes = bytesReceived;
                receiveResult.buffer = context.buffer;

                // EndReceive returns 0 when the peer has shut down its sending side; that is
                // reported as ReadStreamClosed rather than Ok, so the receive loop stops there.
                if (bytesReceived == 0)
                {
                    receiveResult.errorCode = (int)ReceiveError.ReceiveError_ReadStreamClosed;
                }
                else if (bytesReceived < 0)
                {
                    receiveResult.errorCode = (int)ReceiveError.ReceiveError_InvalidReceiveBytes;
                }
            }
            catch (SocketException socketException)
            {
                receiveResult.errorCode = (int)ReceiveError.ReceiveError_SocketException;
                receiveResult.socketErrorCode = socketException.ErrorCode;
                receiveResult.errorMessage = socketException.Message;
            }
            catch (ArgumentNullException argumentNull)
            {
                // ArgumentNullException derives from ArgumentException, so it has to be caught
                // first or C# rejects the later clause.
                receiveResult.errorCode = (int)ReceiveError.ReceiveError_ArgumentNullException;
                receiveResult.socketErrorCode = 0;
                receiveResult.errorMessage = argumentNull.Message;
            }
            catch (ArgumentException argumentException)
            {
                receiveResult.errorCode = (int)ReceiveError.ReceiveError_ArgumentException;
                receiveResult.socketErrorCode = 0;
                receiveResult.errorMessage = argumentException.Message;
            }
            catch (ObjectDisposedException disposedException)
            {
                // ObjectDisposedException derives from InvalidOperationException, so its clause
                // must come before that one.
                receiveResult.errorCode = (int)ReceiveError.ReceiveError_ObjectDisposedException;
                receiveResult.socketErrorCode = 0;
                receiveResult.errorMessage = disposedException.Message;
            }
            catch (InvalidOperationException invalidOperationException)
            {
                receiveResult.errorCode = (int)ReceiveError.ReceiveError_InvalidOperationException;
                receiveResult.socketErrorCode = 0;
                receiveResult.errorMessage = invalidOperationException.Message;
            }
            catch (Exception exception)
            {
                receiveResult.errorCode = (int)ReceiveError.ReceiveError_Exception;
                receiveResult.socketErrorCode = 0;
                receiveResult.errorMessage = exception.Message;
            }
            finally
            {
                // Enqueued in finally and every exception type is caught, so each completion
                // yields exactly one result whether EndReceive returned or threw.
                context.receiveResultQueue_.Enqueue(receiveResult);
            }

            // The next receive starts only after this result is queued, so results enter the queue
            // in the order the data arrived; any non-Ok result ends the loop.
            if (receiveResult.errorCode == (int)ReceiveError.ReceiveError_Ok)
            {
                // The new context brings its own default 1024-byte buffer, so the buffer
                // referenced by the result just queued is not reused by the next read.
                AsyncReceiveContext streamContext = new AsyncReceiveContext();


                streamContext.s_ = context.s_;
                streamContext.tcpSocket_ = context.tcpSocket_;
                streamContext.receiveResultQueue_ = context.receiveResultQueue_;
                try
                {
                    streamContext.s_.BeginReceive(streamContext.buffer, 0, streamContext.buffer.Length, SocketFlags.None, new AsyncCallback(OnAsyncReceived), streamContext);
                }
                catch (Exception exception)
                {
                    // If the next receive cannot even start, the failure is queued as a second
                    // result with 0 bytes and a null buffer, and no further receive is attempted.
                    ReceiveResultQueue.ReceiveResult nextResult = new ReceiveResultQueue.ReceiveResult();
                    nextResult.tcpSocket = context.tcpSocket_;
                    nextResult.errorCode = (int)ReceiveError.ReceiveError_Ok;
                    nextResult.socketErrorCode = 0;
                    nextResult.errorMessage = string.Empty;
                    nextResult.bytes = 0;
                    nextResult.buffer = null;

                    if (exception is ArgumentNullException)
                    {
                        nextResult.errorCode = (int)ReceiveError.ReceiveError_ArgumentNullException;
                        nextResult.socketErrorCode = 0;
                        nextResult.errorMessage = exception.Message;
                    }
                    else if (exception is ObjectDisposedException)
                    {
                        nextResult.errorCode = (int)ReceiveError.ReceiveError_ObjectDisposedException;
                        nextResult.socketErrorCode = 0;
                        nextResult.errorMessage = exception.Message;
                    }
                    else if (exception is ArgumentOutOfRangeException)
                    {
                        nextResult.errorCode = (int)ReceiveError.ReceiveError_ArgumentOutOfRangeException;
                        nextResult.socketErrorCode = 0;
                        nextResult.errorMessage = exception.Message;
                    }
                    else if (exception is SocketException)
                    {
                        nextResult.errorCode = (int)ReceiveError.ReceiveError_SocketException;
                        nextResult.socketErrorCode = ((SocketException)exception).ErrorCode;
                        nextResult.errorMessage = exception.Message;
                    }
                    else
                    {
                        nextResult.errorCode = (int)ReceiveError.ReceiveError_Exception;
                        nextResult.socketErrorCode = 0;
                        nextResult.errorMessage = exception.Message;
                    }
                    streamContext.receiveResultQueue_.Enqueue(nextResult);
                }
            }
        }

        // Connect

        internal class AsyncConnectContext
        {
            /// <summary>
            /// Shared by the connect and host-lookup paths: s_ is null for a lookup, and
            /// resultCallback is the instance method the queued result names as its callback.
            /// </summary>
            public Socket s_;
            public ConnectResultQueue connectResultQueue_;
            public ITCPSocket.OnConnectCallback resultCallback;
        }

        /// <summary>
        /// Like OnAsyncReceived, this only builds and enqueues a ConnectResult. socket_ is set to
        /// the connecting socket so that OnConnected can discard results that belong to an older
        /// socket.
        /// </summary>
        internal static void OnAsyncConnected(IAsyncResult result)
        {
            AsyncConnectContext context = (AsyncConnectContext)result.AsyncState;
            ITCPSocket.ConnectResult connectResult = new ITCPSocket.ConnectResult();
            connectResult.onConnectedCallback = context.resultCallback;
            connectResult.socket_ = context.s_;

            try
            {
                context.s_.EndConnect(result);
                // An EndConnect that returns but leaves Connected false is reported as
                // NormalClose, which OnConnected treats as a failure because it is not Success.
                if (!context.s_.Connected)
                {
                    connectResult.errorCode = (int)ConnectError.ConnectError_NormalClose;
                    connectResult.socketErrorCode = 0;
                    connectResult.errorMessage = string.Empty;
                    connectResult.stackTrace = string.Empty;
                }
                else
                {
                    connectResult.errorCode = (int)ITCPSocket.ErrorCode.TCPSocketErrCode_Success;
                    connectResult.socketErrorCode = 0;
                    connectResult.errorMessage = string.Empty;
                    connectResult.stackTrace = string.Empty;
                }
            }
            catch (SocketException socketException)
            {
                // For a SocketException only the numeric ErrorCode and the stack trace are kept;
                // the message stays empty.
                connectResult.errorCode = (int)ConnectError.ConnectError_SocketException;
                connectResult.socketErrorCode = socketException.ErrorCode;
                connectResult.errorMessage = string.Empty;
                connectResult.stackTrace = socketException.StackTrace;
            }
            catch (Exception otherException)
            {
                connectResult.errorCode = (int)ConnectError.ConnectError_Exception;
                connectResult.socketErrorCode = 0;
                connectResult.errorMessage = otherException.Message;
                connectResult.stackTrace = otherException.StackTrace;
            }
            finally
            {
                context.connectResultQueue_.Enqueue(connectResult);
            }
        }

        /// <summary>
        /// Returns true once the connect has started, not once it has succeeded; the outcome
        /// arrives later through OnConnected. A false return means no connect is pending.
        /// </summary>
        private bool InternalConnect(IPAddress remoteIpAddr, int port)
        {
            if (remoteIpAddr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("Socket AddressFamily is v6");
            }
            else
            {
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("Socket AddressFamily is v4");
            }

            try
            {
                // The socket's address family follows the target, so an IPv6 address gets an IPv6
                // socket.
                this.client_ = new Socket(remoteIpAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            }
            catch
            {
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("socket create failed");
                return false;
            }

            try
            {
                // If reading ReceiveBufferSize throws, a 1024-byte buffer is used instead.
                readBuffer_ = new byte[client_.ReceiveBufferSize];
            }
            catch (Exception)
            {
                readBuffer_ = new byte[1024];
            }

            this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + this.state_ + "), connect to " + remoteIpAddr.ToString());

            try
            {
                AsyncConnectContext context = new AsyncConnectContext();

                context.s_ = this.client_;
                // OnConnected is captured as a delegate bound to this instance, which ties the
                // queued result back to this TCPSocket.
                context.resultCallback = this.OnConnected;
                context.connectResultQueue_ = this.singletonInstance_.dradavioClient_.GetConnectResultQueue();

                this.client_.BeginConnect(remoteIpAddr, port, new AsyncCallback(OnAsyncConnected), context);
            }
            catch (ArgumentNullException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + this.state_ + "), " + e.ToString());
                return false;
            }
            catch (ArgumentOutOfRangeException e)
            {
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + this.state_ + "), " + e.ToString());
                return false;
            }
            catch (SocketException se)
            {
                // Only a SocketException from BeginConnect also raises onNetworkError_; the
                // argument and disposed cases just log and return false.
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket() state(" + this.state_ + "), SocketError(" + se.ErrorCode + ")]");
                this.singletonInstance_.log_.DebugLog_WelrifenTcp(se.StackTrace);
                OnNetworkError();
                return false;
            }
            catch (ObjectDisposedException e)
            {
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + this.state_ + "), " + e.ToString());
                return false;
            }

            return true;
        }

        // domain

        internal static void OnAsyncGetHostEntry(IAsyncResult result)
        {
            // Runs when the lookup completes. The IPHostEntry travels in socket_, which
            // OnGetHostEntry casts back; any failure leaves socket_ null and sets
            // GetHostEntryError_Exception.
            AsyncConnectContext context = (AsyncConnectContext)result.AsyncState;
            ITCPSocket.ConnectResult connectResult = new ITCPSocket.ConnectResult();
            connectResult.onConnectedCallback = context.resultCallback;

            try
            {
                IPHostEntry entry = Dns.EndGetHostEntry(result);
                connectResult.socket_ = entry;
                connectResult.errorCode = (int)ITCPSocket.ErrorCode.TCPSocketErrCode_Success;
                connectResult.socketErrorCode = 0;
                connectResult.errorMessage = string.Empty;
                connectResult.stackTrace = string.Empty;
            }
            catch (Exception exception)
            {
                connectResult.socket_ = null;
                connectResult.errorCode = (int)GetHostEntryError.GetHostEntryError_Exception;
                connectResult.socketErrorCode = 0;
                connectResult.errorMessage = exception.Message;
                connectResult.stackTrace = exception.StackTrace;
            }
            finally
            {
                context.connectResultQueue_.Enqueue(connectResult);
            }
        }

        private void OnGetHostEntry(object s, int errorCode, int socketError, string errorMsg, string stackTrace)
        {
            if ((errorCode != (int)ITCPSocket.ErrorCode.TCPSocketErrCode_Success) || s == null)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp(errorMsg + " " + stackTrace);
                onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
                return;
            }

            IPAddress remoteIpAddr = null;
            IPHostEntry entry = (IPHostEntry)s;
            foreach (IPAddress ip in entry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    singletonInstance_.log_.DebugLog_WelrifenTcp("domainv6 : " + entry.HostName + " -> " + ip.ToString());
                    remoteIpAddr = ip;
                    break;
                }
            }

            if (remoteIpAddr == null)
            {
                foreach (IPAddress ip in entry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        singletonInstance_.log_.DebugLog_WelrifenTcp("domainv4 : " + entry.HostName + " -> " + ip.ToString());
                        remoteIpAddr = ip;
                        break;
                    }
                }
            }

            if (remoteIpAddr != null)
            {
                // On a true return, success or failure is reported later by OnConnected; only a
                // false return falls through to the error report below.
                if (InternalConnect(remoteIpAddr, this.remotePort_))
                {
                    return;
                }
            }
            else
            {
                // Reached when AddressList has no IPv4 or IPv6 entry, including when the list is
                // empty.
                singletonInstance_.log_.DebugLog_WelrifenTcp("remote ip address is null : " + strRemoteEndPoint_);
            }
            onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
        }

		/// <summary>
		/// Returns true when a connect or a host lookup has started, false when nothing is pending.
		/// Any string that IPAddress.Parse rejects with FormatException, such as a host name, goes
		/// to DNS; any other exception from Parse returns false.
		/// </summary>
		public override bool Connect(string ip, int port)
		{
			IPAddress remoteIpAddr = null;
			bool isDomain = false;
			try
			{
				remoteIpAddr = IPAddress.Parse( ip );
			}
			catch (FormatException e)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] maybe domain : " + ip + " " + e.ToString());
				isDomain = true;
			}
			catch (Exception e)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] exception : " + ip + " " + e.ToString());
				return false;
			}

			if (isDomain)
			{
				this.remotePort_ = port;
		
				AsyncConnectContext context = new AsyncConnectContext();

				context.s_ = null;
				context.resultCallback = this.OnGetHostEntry;
				context.connectResultQueue_ = this.singletonInstance_.dradavioClient_.GetConnectResultQueue();

				Dns.BeginGetHostEntry(ip, new AsyncCallback(OnAsyncGetHostEntry), context);
				// True here only means the lookup began; a failed lookup surfaces later as
				// ConnectError_Exception through onConnected_.
				return true;
			}

			return this.InternalConnect(remoteIpAddr, port);
		}


		/// <summary>
		/// Sends synchronously on the calling thread and reports success only when this single call
		/// wrote every requested byte; for a length of 100 with 60 bytes sent it returns false
		/// without closing. Any exception closes the connection with the network-error reason, so
		/// onClose_ fires from inside Send.
		/// </summary>
		public override bool Send (byte[] byteArray, uint offset, uint length)
		{
			if (this.state_ == SocketState.Disconnected)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Send TCPSocket()] state(" + this.state_ + "), Error : Write on disconnected socket");
				return false;
			}
			
			try
			{
				int bytes = this.client_.Send(byteArray, (int)offset, (int)length, SocketFlags.None);
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Send(" + bytes + "[" + length + "])] state(" + this.state_ + "), " + this.strLocalEndPoint_ + "<->" + this.strRemoteEndPoint_);
				this.singletonInstance_.log_.DebugLog_WelrifenTcp_Packet(byteArray, offset, (uint)bytes);
				return bytes == length;
			}
			catch (SocketException se)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Send TCPSocket() : SocketError(" + se.ErrorCode  + ")] state(" + this.state_ + "), " + se.Message);
				this.singletonInstance_.log_.DebugLog_WelrifenTcp(se.StackTrace);
				Close((int)CloseEvent.CLOSE_REASON_NETWORK_ERROR);
				return false;
			}
			catch (Exception e)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[Send TCPSocket()] state(" + this.state_ + "), " + e.Message);
				this.singletonInstance_.log_.DebugLog_WelrifenTcp(e.StackTrace);
				Close((int)CloseEvent.CLOSE_REASON_NETWORK_ERROR);
				return false;
			}
		}

		/// <summary>
		/// Sends the stream's whole contents from offset 0, under the same rules as Send.
		/// </summary>
		public bool SendStream(WELRIFENStream Stream)
		{
			return Send(Stream.GetByteArray(), 0, Stream.GetLength());
		}

		public override void SetData(object data)
		{
			data_ = data;
		}

		public override object GetData()
		{
			return data_;
		}

		public override string GetLocalEndPoint()
		{
			return strLocalEndPoint_;
		}

		public override string GetRemoteEndPoint()
		{
			return strRemoteEndPoint_;
		}

		public override WELRIFENStream GetReadStream()
		{
			return readStream_;
		}

		public override void SetOnConnected(ITCPSocket.TCPSocketConnectEventHandler callback, object context)
		{
			onConnected_ = callback;
			onConnectedContext_ = context;

		}

		public override void SetOnReceived(ITCPSocket.TCPSocketEventHandler callback, object context)
		{
			onReceived_ = callback;
			onReceivedContext_ = context;
		}

		public override void SetOnClose(ITCPSocket.TCPSocketCloseEventHandler callback, object context)
		{
			onClose_ = callback;
			onCloseContext_ = context;
		}

		public override void SetOnNetworkError(ITCPSocket.TCPSocketEventHandler callback, object context)
		{
			onNetworkError_ = callback;
			onNetworkErrorContext_ = context;
		}
		
		/// <summary>
		/// Applies one receive result, whose arguments match the fields of ReceiveResult. Data is
		/// written into readStream_, handed to onReceived_, and the stream is reset before the
		/// method returns, so a handler has to read what it needs during the call. A peer shutdown
		/// and other errors lead to Close only while Connected, so a result arriving after Close
		/// has already run is only logged.
		/// </summary>
		public void OnReceived(byte[] buffer, int bytesReceived, int errorCode, int socketError, string errorMsg)
		{
			this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnReceived] bytes(" + bytesReceived + "), error(" + errorCode + "), socketError(" + socketError + "), state(" + this.state_ + "), " + this.strLocalEndPoint_ + "<->" + this.strRemoteEndPoint_);
			if (errorCode == (int)ReceiveError.ReceiveError_Ok)
			{
				this.readStream_.Write(buffer, bytesReceived);
				this.singletonInstance_.log_.DebugLog_WelrifenTcp_Packet(readStream_, buffer, bytesReceived, bytesReceived);
				
				if (onReceived_ != null)
				{
					onReceived_(this, onReceivedContext_);
				}
				readStream_.Reset();
			}
			else if (errorCode == (int)ReceiveError.ReceiveError_ReadStreamClosed)
			{
				if (this.state_ == SocketState.Connected) //connectedのはず。
				{
					// A zero-byte read on a connected socket closes it with this fixed reason
					// code.
					Close(1130251); //send0でclose
				}
			}
			else
			{
				if (this.state_ == SocketState.Connected)
				{
					int closeReason = 0;
					if (errorCode == (int)ReceiveError.ReceiveError_ObjectDisposedException)
					{
						// A disposed socket gets its own close reason; every other error type maps
						// to the common default.
						closeReason = (int)CloseEvent.CLOSE_REASON_RECEIVE_SOCKET_DISPOSED;
					}
					else
					{
						closeReason = WELRIFENCommon.CLOSE_REASON_DEFAULT;
					}
					Close(closeReason);
				}
			}
		}

		/// <summary>
		/// Handles a queued connect result; the reference check drops results whose socket_ is not
		/// the current client_, such as one from a socket that a later Connect replaced. On success
		/// it fills the endpoint strings, marks the socket Connected, starts receiving and reports
		/// to onConnected_; on failure it closes client_ and passes errorCode through.
		/// </summary>
		private void OnConnected(object s, int errorCode, int socketError, string errorMsg, string stackTrace)
		{
			if (s != this.client_)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] " + "An OnConnected event arrived, but socket does not match. The event is ignored.");
				return;
			}

			if (errorCode == (int)ITCPSocket.ErrorCode.TCPSocketErrCode_Success)
			{
				// Cleared first so that the catch blocks can tell the property read failed. A
				// SocketException leaves the placeholder string, while any other exception closes
				// the socket and aborts the connect.
				this.strLocalEndPoint_ = null;
				this.strRemoteEndPoint_ = null;
				try
				{
					this.strLocalEndPoint_ = this.client_.LocalEndPoint.ToString();
				}
				catch (SocketException se)
				{
					this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] " + "failed to get localendpoint. socketError(" + se.ErrorCode + ")");
					if (this.strLocalEndPoint_ == null)
					{
						this.strLocalEndPoint_ = "IPV6"; //nullの場合表示する文字列
					}
				}
				catch (Exception e)
				{
					this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] " + "failed to get localendpoint. (" + e.ToString() + ")");
					this.client_.Close();
					onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
					return;
				}

				try
				{
					//mnp回線で、これがthrow System.Net.Sockets.SocketExceptionされることあり。
					this.strRemoteEndPoint_ = this.client_.RemoteEndPoint.ToString();

				}
				catch (SocketException se)
				{
					this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] " + "failed to get remoteendpoint. socketError(" + se.ErrorCode + ")");
					if (this.strRemoteEndPoint_ == null)
					{
						this.strRemoteEndPoint_ = "IPV6"; //nullの場合表示する文字列
					}
				}
				catch (Exception e)
				{
					this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] " + "failed to get remoteendpoint. (" + e.ToString() + ")");
					this.client_.Close();
					onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
					return;
				}

                // Connected is set before the receive starts and stays set even if BeginReceive
                // throws. The caller then sees StartReceivePendingFailed on a socket that Close
                // will still shut down.
                this.state_ = SocketState.Connected;
                this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] state(" + this.state_ + "), " + this.strLocalEndPoint_ + "<->" + this.strRemoteEndPoint_);
                
                AsyncReceiveContext context = new AsyncReceiveContext();
                
                context.s_ = this.client_;
                context.tcpSocket_ = this;
                context.receiveResultQueue_ = this.singletonInstance_.dradavioClient_.GetReceiveResultQueue();
                
                // The first receive uses the buffer sized from ReceiveBufferSize in place of the
                // context's default 1024-byte one.
                context.buffer = readBuffer_;
                
                int ret = (int)ITCPSocket.ErrorCode.TCPSocketErrCode_Success;
                try
                {
                    client_.BeginReceive(context.buffer, 0, context.buffer.Length, SocketFlags.None, new AsyncCallback(OnAsyncReceived), context);
                }
                catch (Exception exception)
                {
                    this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] state(" + this.state_ + "), ReceivePendingFailed (" + exception.Message + ") : " + this.strLocalEndPoint_ + "<->" + this.strRemoteEndPoint_);
                    ret = (int)ConnectError.ConnectError_StartReceivePendingFailed;
                }
                
                if (onConnected_ != null)
                {
                    onConnected_(this, onConnectedContext_, ret);
                }
			}
			else
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] state(" + this.state_ + "), errorCode(" + errorCode + "), " + "socketError(" + socketError + "), "  + "errorMsg(" + errorMsg + ")");
				// The failed socket is closed but state_ stays Disconnected, so a later Close only
				// closes it again.
				this.client_.Close();
				onConnected_(this, onConnectedContext_, errorCode);
			}
		}

		private bool IsConnected(SocketState state)
		{
			if (state == SocketState.Disconnected)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Always returns true. When not connected it only closes the socket, so onClose_ fires at
		/// most once per connection.
		/// </summary>
		public override bool Close(int disconnectReason)
		{
			this.singletonInstance_.log_.DebugLog_WelrifenTcp( "[TCPSocket.Close] : state(" + this.state_ + "), " + this.strLocalEndPoint_ + "<->" + this.strRemoteEndPoint_ );

			//state で分岐
			if (IsConnected(this.state_) == false)
			{
				// Closing the socket of a connect still pending ends that connect.
				if (this.client_ != null) this.client_.Close();
				return true;
			}

			// Disconnected is set before the socket is closed, so a Close reached again from
			// OnReceived or Send for this connection takes the early branch and onClose_ is not
			// raised twice.
			this.state_ = SocketState.Disconnected;
			
			try
			{
				// Shutting down the send side first lets the peer see the end of the stream before
				// Close releases the socket; a SocketException here is only logged and closing
				// continues.
				client_.Shutdown(SocketShutdown.Send);
			}
			catch (SocketException e)
			{
				this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Shutdown] : state(" + this.state_ + "), + SocketException(" + e.ErrorCode + "), " + this.strLocalEndPoint_ + "<->" + this.strRemoteEndPoint_);
			}			
			client_.Close();
			
			if (onClose_ != null)
			{
				// Raised after the socket is closed, with the reason the caller passed in.
				onClose_(this, disconnectReason, onCloseContext_);
			}
			return true;
		}

		/// <summary>
		/// Reached only from InternalConnect, when BeginConnect throws a SocketException.
		/// </summary>
		private void OnNetworkError()
		{
			this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Shutdown] state(" + this.state_ + "), OnNetworkError");
			if (onNetworkError_ != null)
			{
				onNetworkError_(this, onNetworkErrorContext_);
			}
		}

		/// <summary>
		/// Reports through the same onNetworkError_ handler and context as OnNetworkError; there is
		/// no separate handler for this case.
		/// </summary>
		private void OnSecurityError()
		{
			this.singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Shutdown] state(" + this.state_ + "), OnSecurityError");
			if (onNetworkError_ != null)
			{
				onNetworkError_(this, onNetworkErrorContext_);
			}
		}
	}
}
