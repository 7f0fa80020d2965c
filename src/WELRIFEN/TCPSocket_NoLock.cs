/*
 * Wraps a TCP Socket behind the ITCPSocket interface. It connects asynchronously either to a
 * literal IP address or to a host name resolved through DNS, then receives in a continuous
 * BeginReceive loop. The static completion callbacks run on I/O threads and only package each
 * outcome as a ConnectResult or ReceiveResult and enqueue it. Connect results carry OnConnected or
 * OnGetHostEntry as their callback, and receive results carry this socket, whose public OnReceived
 * takes the same fields, so all state changes happen where the queues are drained. Callers
 * register handlers, call Connect, wait for onConnected_ and then Send, which is synchronous and
 * bypasses the queues.
 */
namespace WELRIFEN
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography;
    using XDR.EVT;

    public class TCPSocket_NoLock : ITCPSocket
    {
        /// <summary>
        /// Placeholder kept in both endpoint strings until a connection succeeds; Close does not
        /// reset them, so after a disconnect they keep the last endpoints.
        /// </summary>
        private const string NOT_CONNECTED = "NotConnected";

        private enum SocketState
        {
            Connected = 0,
            Disconnected = 1
        }

        private Socket client_;
        /// <summary>
        /// Buffer for the first BeginReceive only, sized in InternalConnect to the socket's
        /// ReceiveBufferSize; every later receive in OnAsyncReceived allocates its own 1024-byte
        /// buffer.
        /// </summary>
        private byte[] readBuffer_;

        private ITCPSocket.TCPSocketConnectEventHandler onConnected_;
        private System.Object onConnectedContext_;

        private ITCPSocket.TCPSocketEventHandler onReceived_;
        private System.Object onReceivedContext_;

        private ITCPSocket.TCPSocketCloseEventHandler onClose_;
        private System.Object onCloseContext_;

        private ITCPSocket.TCPSocketEventHandler onNetworkError_;
        private System.Object onNetworkErrorContext_;

        /// <summary>
        /// Becomes Connected only in OnConnected, after the endpoints have been read. While it is
        /// Disconnected, Send refuses to write and Close skips the shutdown and onClose_.
        /// </summary>
        private SocketState state_ = SocketState.Disconnected;
        private System.Object data_ = null;
        /// <summary>
        /// Holds received bytes only while the onReceived_ callback runs, because OnReceived resets
        /// it right afterwards; handlers must consume its contents before returning.
        /// </summary>
        WELRIFENStream readStream_ = new WELRIFENStream();

        private Common.SingletonManager singletonInstance_ = null;

        private string strLocalEndPoint_ = NOT_CONNECTED;
        private string strRemoteEndPoint_ = NOT_CONNECTED;
        /// <summary>
        /// Saved by Connect on the host-name path, because OnGetHostEntry gets only the resolved
        /// entry and must pass the port on to InternalConnect later.
        /// </summary>
        private int remotePort_ = 0;

        /// <summary>
        /// Receive-result queue of this socket alone; it is added to the client's
        /// recvQueueCollection_ when receiving starts and removed on Close or when the first
        /// BeginReceive fails.
        /// </summary>
        internal DRADAVIO.Client.ReceiveResultQueue_NoLock receiveResultQueue_ = new DRADAVIO.Client.ReceiveResultQueue_NoLock();

        internal TCPSocket_NoLock(Common.SingletonManager singletonInstance)
        {
            singletonInstance_ = singletonInstance;
        }

        // Eventhandlers

        #region ReceiveResultQueueEvents

        internal static void OnAsyncConnected(IAsyncResult result)
        {
            // Runs on an I/O thread when BeginConnect completes and only classifies the outcome
            // into cr. The catch for Exception and the enqueue in finally mean each completed
            // BeginConnect yields one queued result, whose callback is OnConnected.
            AsyncConnectContext context = (AsyncConnectContext)result.AsyncState;
            ITCPSocket.ConnectResult cr = new ITCPSocket.ConnectResult();
            cr.onConnectedCallback = context.resultCallback;
            // The socket travels back with the result so OnConnected can discard results that
            // belong to a socket other than the current client_.
            cr.socket_ = context.s_;

            try
            {
                context.s_.EndConnect(result);
                // An EndConnect that returns without an exception but leaves Connected false is
                // reported as NormalClose rather than as Ok.
                if (!context.s_.Connected)
                {
                    cr.errorCode = (int)ConnectError.ConnectError_NormalClose;
                    cr.socketErrorCode = 0;
                    cr.errorMessage = string.Empty;
                    cr.stackTrace = string.Empty;
                }
                else
                {
                    cr.errorCode = (int)ConnectError.ConnectError_Ok;
                    cr.socketErrorCode = 0;
                    cr.errorMessage = string.Empty;
                    cr.stackTrace = string.Empty;
                }
            }
            catch (SocketException e)
            {
                cr.errorCode = (int)ConnectError.ConnectError_SocketException;
                cr.socketErrorCode = e.ErrorCode;
                cr.errorMessage = string.Empty;
                cr.stackTrace = e.StackTrace;
            }
            catch (Exception e)
            {
                cr.errorCode = (int)ConnectError.ConnectError_Exception;
                cr.socketErrorCode = 0;
                cr.errorMessage = e.Message;
                cr.stackTrace = e.StackTrace;
            }
            finally
            {
                context.connectResultQueue_.Enqueue(cr);
            }
         }

        #endregion

        //
        // Connection setup functions
        //

        #region ConnectionSetup
        internal enum ReceiveError
        {
            ReceiveError_Ok = 0,
            ReceiveError_ReadStreamClosed = 1,
            ReceiveError_Disconnected = 2,
            ReceiveError_ArgumentNullException = 3,
            ReceiveError_ArgumentOutOfRangeException = 4,
            ReceiveError_ArgumentException = 5,
            ReceiveError_ObjectDisposedException = 6,
            ReceiveError_InvalidOperationException = 7,
            ReceiveError_SocketException = 8,
            ReceiveError_Exception = 9,
            ReceiveError_InvalidReceiveBytes = 10,
        }

        /// <summary>
        /// Carries state through BeginConnect and BeginGetHostEntry: the socket (null on the DNS
        /// path), the shared connect-result queue and the instance method to call with the result.
        /// </summary>
        internal class AsyncConnectContext
        {
            public Socket s_;
            public DRADAVIO.Client.ConnectResultQueue connectResultQueue_;
            public ITCPSocket.OnConnectCallback resultCallback;
        }

        /// <summary>
        /// State for one pending receive. The buffer defaults to a new 1024-byte array; OnConnected
        /// replaces it with readBuffer_ for the first read.
        /// </summary>
        internal class AsyncReceiveContext_NoLock
        {
            public TCPSocket_NoLock tcpSocket_;

            public Socket s_;
            public DRADAVIO.Client.ReceiveResultQueue_NoLock receiveResultQueue_;
            public byte[] buffer = new byte[AsyncReceiveContext_NoLock.BufferSize];

            public const int BufferSize = 1024;
        }

        internal static void OnAsyncReceived(IAsyncResult result)
        {
            // Runs on an I/O thread for each completed receive. rr starts as an Ok result with no
            // data; the try block fills in bytes and buffer, and the catch chain overwrites the
            // error code. The order of the catches matters: ArgumentNullException must come before
            // ArgumentException, and ObjectDisposedException before InvalidOperationException,
            // because each derives from the later type. An ArgumentOutOfRangeException therefore
            // lands in the ArgumentException branch here.
            AsyncReceiveContext_NoLock context = (AsyncReceiveContext_NoLock)result.AsyncState;
            DRADAVIO.Client.ReceiveResultQueue_NoLock.ReceiveResult rr = new DRADAVIO.Client.ReceiveResultQueue_NoLock.ReceiveResult();
            rr.tcpSocket = context.tcpSocket_;
            rr.errorCode = (int)ReceiveError.ReceiveError_Ok;
            rr.socketErrorCode = 0;
            rr.errorMessage = string.Empty;
            rr.bytes = 0;
            rr.buffer = null;

            int readBytes = 0;
            try
            {
                // Read x bytes
                readBytes = context.s_.EndReceive(result);
                rr.bytes = readBytes;
                rr.buffer = context.buffer;
                // A zero-byte read means the peer closed its side; it becomes ReadStreamClosed,
                // which OnReceived turns into a Close.
                if (readBytes == 0)
                {
                    rr.errorCode = (int)ReceiveError.ReceiveError_ReadStreamClosed;
                }
                else if (readBytes < 0)
                {
                    rr.errorCode = (int)ReceiveError.ReceiveError_InvalidReceiveBytes;
                }
            }
            catch (SocketException e)
            {
                rr.errorCode = (int)ReceiveError.ReceiveError_SocketException;
                rr.socketErrorCode = e.ErrorCode;
                rr.errorMessage = e.Message;
            }
            catch (ArgumentNullException e)
            {
                rr.errorCode = (int)ReceiveError.ReceiveError_ArgumentNullException;
                rr.socketErrorCode = 0;
                rr.errorMessage = e.Message;
            }
            catch (ArgumentException e)
            {
                rr.errorCode = (int)ReceiveError.ReceiveError_ArgumentException;
                rr.socketErrorCode = 0;
                rr.errorMessage = e.Message;
            }
            catch (ObjectDisposedException e)
            {
                rr.errorCode = (int)ReceiveError.ReceiveError_ObjectDisposedException;
                rr.socketErrorCode = 0;
                rr.errorMessage = e.Message;
            }
            catch (InvalidOperationException e)
            {
                rr.errorCode = (int)ReceiveError.ReceiveError_InvalidOperationException;
                rr.socketErrorCode = 0;
                rr.errorMessage = e.Message;
            }
            catch (Exception e)
            {
                rr.errorCode = (int)ReceiveError.ReceiveError_Exception;
                rr.socketErrorCode = 0;
                rr.errorMessage = e.Message;
            }
            finally
            {
                // Enqueued before the next receive is issued, so results of this socket reach the
                // queue in the order they were read.
                context.receiveResultQueue_.Enqueue(rr);
            }

            // Read next buffer if we continue
            if (rr.errorCode == (int)ReceiveError.ReceiveError_Ok)
            {
                // The fresh context brings a fresh buffer, so the buffer just queued in rr is not
                // overwritten by the next read before it is processed.
                AsyncReceiveContext_NoLock newContext = new AsyncReceiveContext_NoLock();
                newContext.s_ = context.s_;
                newContext.tcpSocket_ = context.tcpSocket_;
                newContext.receiveResultQueue_ = context.receiveResultQueue_;
                try
                {
                    newContext.s_.BeginReceive(newContext.buffer, 0, newContext.buffer.Length, 0, new AsyncCallback(TCPSocket_NoLock.OnAsyncReceived), newContext);
                }
                catch (Exception e)
                {
                    // If the next BeginReceive throws, no completion will ever arrive for it, so
                    // the failure is queued as its own result; OnReceived then closes the
                    // connection if it is still Connected.
                    DRADAVIO.Client.ReceiveResultQueue_NoLock.ReceiveResult rr2 = new DRADAVIO.Client.ReceiveResultQueue_NoLock.ReceiveResult();
                    rr2.tcpSocket = context.tcpSocket_;
                    rr2.errorCode = (int)ReceiveError.ReceiveError_Ok;
                    rr2.socketErrorCode = 0;
                    rr2.errorMessage = string.Empty;
                    rr2.bytes = 0;
                    rr2.buffer = null;
                    if (e is ArgumentNullException)
                    {
                        rr2.errorCode = (int)ReceiveError.ReceiveError_ArgumentNullException;
                        rr2.socketErrorCode = 0;
                        rr2.errorMessage = e.Message;
                    }
                    else if (e is ObjectDisposedException)
                    {
                        rr2.errorCode = (int)ReceiveError.ReceiveError_ObjectDisposedException;
                        rr2.socketErrorCode = 0;
                        rr2.errorMessage = e.Message;
                    }
                    else if (e is ArgumentOutOfRangeException)                    
                    {
                        rr2.errorCode = (int)ReceiveError.ReceiveError_ArgumentOutOfRangeException;
                        rr2.socketErrorCode = 0;
                        rr2.errorMessage = e.Message;
                    }
                    else if (e is SocketException)                    
                    {
                        rr2.errorCode = (int)ReceiveError.ReceiveError_SocketException;
                        rr2.socketErrorCode = ((SocketException)e).ErrorCode;
                        rr2.errorMessage = e.Message;
                    }
                    else
                    {
                        rr2.errorCode = (int)ReceiveError.ReceiveError_Exception;
                        rr2.socketErrorCode = 0;
                        rr2.errorMessage = e.Message;
                    }
                    newContext.receiveResultQueue_.Enqueue(rr2);
                }
            }
        }

        /// <summary>
        /// Creates a TCP socket for the address's family and starts an asynchronous connect. A true
        /// return only means BeginConnect was issued; the real outcome arrives later as a connect
        /// result handled by OnConnected. Each call replaces client_ and readBuffer_, so a result
        /// from an earlier socket no longer matches client_.
        /// </summary>
        private bool InternalConnect(IPAddress remoteIpAddr, int port)
        {
            if (AddressFamily.InterNetworkV6 == remoteIpAddr.AddressFamily)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("Socket AddressFamily is v6");
            }
            else
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("Socket AddressFamily is v4");
            }

            try
            {
                client_ = new Socket(remoteIpAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            }
            catch
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("socket create failed");
                return false;
            }

            try
            {
                // The first receive buffer matches the socket's ReceiveBufferSize; if reading that
                // property fails, 1024 bytes is used, the same size as the later receive buffers.
                readBuffer_ = new byte[client_.ReceiveBufferSize];
            }
            catch
            {
                readBuffer_ = new byte[1024];
            }

            // Connect
            singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + state_ + "), connect to " + remoteIpAddr.ToString());

            try
            {
                AsyncConnectContext context = new AsyncConnectContext();
                context.s_ = client_;
                context.resultCallback = new ITCPSocket.OnConnectCallback(OnConnected);
                context.connectResultQueue_ = singletonInstance_.dradavioClient_.GetConnectResultQueue();
                client_.BeginConnect(remoteIpAddr, port, new AsyncCallback(TCPSocket_NoLock.OnAsyncConnected), context);

            }
            catch (ArgumentNullException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + state_ + "), " + e.ToString());
                return false;
            }
            catch (ArgumentOutOfRangeException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + state_ + "), " + e.ToString());
                return false;
            }
            catch (SocketException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket() state(" + state_ + "), SocketError(" + e.ErrorCode.ToString() + ")]");
                singletonInstance_.log_.DebugLog_WelrifenTcp(e.StackTrace);
                // Only a SocketException from BeginConnect also fires the network-error handler;
                // the other caught failures just log and return false.
                OnNetworkError();
                return false;
            }
            catch (ObjectDisposedException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] state(" + state_ + "), " + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on an I/O thread when DNS resolution finishes. The resolved IPHostEntry travels in
        /// the socket_ field of ConnectResult, and the callback in the context is OnGetHostEntry.
        /// Any exception yields a null entry with an error code, and the result is queued in
        /// finally like a connect result.
        /// </summary>
        internal static void OnAsyncGetHostEntry(IAsyncResult result)
        {
            AsyncConnectContext context = (AsyncConnectContext)result.AsyncState;
            ITCPSocket.ConnectResult cr = new ITCPSocket.ConnectResult();
            cr.onConnectedCallback = context.resultCallback;

            try
            {
                IPHostEntry ipHost = Dns.EndGetHostEntry(result);
                cr.socket_ = ipHost;
                cr.errorCode = (int)GetHostEntryError.GetHostEntryError_Ok;
                cr.socketErrorCode = 0;
                cr.errorMessage = string.Empty;
                cr.stackTrace = string.Empty;
            }
            catch (Exception e)
            {
                cr.socket_ = null;
                cr.errorCode = (int)GetHostEntryError.GetHostEntryError_Exception;
                cr.socketErrorCode = 0;
                cr.errorMessage = e.Message;
                cr.stackTrace = e.StackTrace;
            }
            finally
            {
                context.connectResultQueue_.Enqueue(cr);
            }
        }

        /// <summary>
        /// Continues the host-name path by picking an address from the resolved entry and calling
        /// InternalConnect with the port saved by Connect. It prefers the first IPv6 address and
        /// falls back to the first IPv4 one; for example, an AddressList of [IPv4 A, IPv6 B, IPv6
        /// C] selects B. A resolution error, no usable address or InternalConnect returning false
        /// is reported as ConnectError_Exception through onConnected_.
        /// </summary>
        private void OnGetHostEntry(object s, int errorCode, int socketError, string errorMsg, string stackTrace)
        {
            if (errorCode != (int)GetHostEntryError.GetHostEntryError_Ok || s == null)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp(errorMsg + " " + stackTrace);
                onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
                return;
            }

            IPAddress saveInfo = null;
            IPHostEntry ipInfo = (IPHostEntry)s;
            foreach (IPAddress ip in ipInfo.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    singletonInstance_.log_.DebugLog_WelrifenTcp("domainv6 : " + ipInfo.HostName + " -> " + ip.ToString());
                    saveInfo = ip;

                    break;
                }
            }

            if (saveInfo == null)
            {
                foreach (IPAddress ip in ipInfo.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        singletonInstance_.log_.DebugLog_WelrifenTcp("domainv4 : " + ipInfo.HostName + " -> " + ip.ToString());
                        saveInfo = ip;

                        break;
                    }
                }       
            }

            if (saveInfo != null)
            {
                if (InternalConnect(saveInfo, remotePort_) == true)
                {
                    return;
                }
            }
            else
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("remote ip address is null : " + strRemoteEndPoint_);
            }

            onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
        }

        // Connect to the specified host and queue events
        public override bool Connect(string ip, int port)
        {
            // Any string that IPAddress.Parse rejects with FormatException is treated as a host
            // name and resolved asynchronously; other exceptions, such as ArgumentNullException
            // for a null ip, fail at once with false. On either path true means only that an
            // asynchronous step started, and success or failure is reported later through
            // onConnected_.
            IPAddress remoteIpAddr = null;
            bool nameCheck = false;

            try
            {
                remoteIpAddr = IPAddress.Parse(ip);
            }
            catch(FormatException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] maybe domain : " + ip + " " + e.ToString());
                nameCheck = true;
            }
            catch (Exception e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Connect TCPSocket()] exception : " + ip + " " + e.ToString());
                return false;
            }

            if (nameCheck == true)
            {
                remotePort_ = port;
                AsyncConnectContext context = new AsyncConnectContext();
                // No socket exists yet, because the address family is known only after resolution.
                context.s_ = null;
                context.resultCallback = new ITCPSocket.OnConnectCallback(OnGetHostEntry);
                context.connectResultQueue_ = singletonInstance_.dradavioClient_.GetConnectResultQueue();

                Dns.BeginGetHostEntry(ip, new AsyncCallback(OnAsyncGetHostEntry), context);

                return true;
            }

            return InternalConnect(remoteIpAddr, port);
        }
        #endregion

        #region IoAPI
        //
        // IO - Communication functions
        //

        // Send a message
        public override bool Send(byte[] byteArray, uint offset, uint length)
        {
            // Writes synchronously on the calling thread and returns true only if the socket
            // accepted all length bytes. For example, length 100 with 60 bytes sent returns false
            // but leaves the connection open. Any exception closes the connection with
            // CLOSE_REASON_NETWORK_ERROR, which fires onClose_, and the call returns false.
            bool result = false;

            if (state_ == SocketState.Disconnected)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Send TCPSocket()] state(" + state_ + "), Error : Write on disconnected socket");
                return result;
            }

            // Write to stream
            try
            {
                int bytes = client_.Send(byteArray, (int)offset, (int)length, SocketFlags.None);
                singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Send(" + bytes + "[" + length + "])] state(" + state_ + "), " + strLocalEndPoint_ + "<->" + strRemoteEndPoint_);
                singletonInstance_.log_.DebugLog_WelrifenTcp_Packet(byteArray, offset, (uint)bytes);

                result = (bytes == length);
            }
            catch (SocketException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Send TCPSocket() : SocketError(" + e.ErrorCode + ")] state(" + state_ + "), " + e.Message);
                singletonInstance_.log_.DebugLog_WelrifenTcp(e.StackTrace);
                Close((int)CloseEvent.CLOSE_REASON_NETWORK_ERROR);
            }
            catch (Exception e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[Send TCPSocket()] state(" + state_ + "), " + e.Message);
                singletonInstance_.log_.DebugLog_WelrifenTcp(e.StackTrace);
                Close((int)CloseEvent.CLOSE_REASON_NETWORK_ERROR);
            }

            return result;
        }

        // Send a message stream
        public bool SendStream(WELRIFENStream Stream)
        {
            // Sends from offset 0 up to the stream's GetLength, under the same rules as Send.
            return (Send(Stream.GetByteArray(), 0, Stream.GetLength()));
        }

        public override void SetData(System.Object data)
        {
            data_=data;
        }

        public override System.Object GetData()
        {
            return (data_);
        }

        //
        // Query functions
        //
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

        #endregion

        //
        // Event setup functions
        //

        #region EventHandling
        public override void SetOnConnected(ITCPSocket.TCPSocketConnectEventHandler callback, object context)
        {
            // Each setter replaces any earlier handler, so only one handler and one context are
            // kept per event.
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

        //
        // Private I/O functions
        //
        public void OnReceived(byte[] buffer, int bytesReceived, int errorCode, int socketError, string errorMsg)
        {
            // Acts on one receive result. On success it appends the bytes to readStream_, lets
            // onReceived_ read them and then resets the stream, so nothing carries over between
            // results. A closed read stream or any other error closes the connection only while
            // the state is Connected, so results processed after Close do nothing but log.
            singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnReceived] bytes(" + bytesReceived + "), error(" + errorCode + "), socketError(" + socketError + "), state(" + state_ + "), " + strLocalEndPoint_ + "<->" + strRemoteEndPoint_);

            if (errorCode == (int)ReceiveError.ReceiveError_Ok)
            {//ok
                readStream_.Write(buffer, bytesReceived);
                singletonInstance_.log_.DebugLog_WelrifenTcp_Packet(readStream_, buffer, bytesReceived, bytesReceived);

                if (onReceived_ != null)
                {
                    /* Deliver read bytes */
                    onReceived_(this, onReceivedContext_);
                }

                // Flush
                readStream_.Reset();
            }
            else if (errorCode == (int)ReceiveError.ReceiveError_ReadStreamClosed) //connection closed
            {
                if (state_ == SocketState.Connected)
                {
                    Close(1130251);
                }
                else
                {
                    /* Already disconnected */
                }
            }
            else   //socket error
            {
                if (state_ == SocketState.Connected)
                {
                    int closeReason = 0;
                    if (errorCode == (int)ReceiveError.ReceiveError_ObjectDisposedException)
                    {
                        // A disposed socket gets its own close reason; every other receive error
                        // uses CLOSE_REASON_DEFAULT.
                        closeReason = (int)CloseEvent.CLOSE_REASON_RECEIVE_SOCKET_DISPOSED;
                    }
                    else
                    {
                        closeReason = WELRIFENCommon.CLOSE_REASON_DEFAULT;
                    }

                    Close(closeReason);
                }
                else
                {
                    /* Already disconnected */
                }
            }
        }

        private void OnConnected(object s, int errorCode, int socketError, string errorMsg, string stackTrace)
        {
            // Results for a socket that is no longer client_, such as one replaced by a later
            // InternalConnect, are dropped without calling onConnected_.
            if (s != client_)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] An OnConnected event arrived, but socket does not match. The event is ignored.");
                return;
            }

            if (errorCode == (int)ConnectError.ConnectError_Ok)
            {
                // Cleared to null so that a SocketException below leaves the "IPV6" placeholder in
                // place of a value that could not be read.
                strLocalEndPoint_ = null;
                strRemoteEndPoint_ = null;

                try
                {
                    strLocalEndPoint_ = client_.LocalEndPoint.ToString();
                }
                catch (SocketException e)
                {
                    singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] failed to get localendpoint. socketError(" + e.ErrorCode + ")");
                    if (strLocalEndPoint_ == null)
                    {
                        strLocalEndPoint_ = "IPV6";
                    }
                }
                catch (Exception e)
                {
                    singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] failed to get localendpoint. (" + e.ToString() + ")");
                    // Any non-socket exception closes the socket and reports failure before state_
                    // changes, so the socket stays Disconnected.
                    client_.Close();
                    onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
                    return;
                }

                try
                {
                    strRemoteEndPoint_ = client_.RemoteEndPoint.ToString();
                }
                catch (SocketException e)
                {
                    singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] failed to get remoteendpoint. socketError(" + e.ErrorCode + ")");
                    if (strRemoteEndPoint_ == null)
                    {
                        strRemoteEndPoint_ = "IPV6";
                    }
                }
                catch (Exception e)
                {
                    singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] failed to get remoteendpoint. (" + e.ToString() + ")");
                    client_.Close();
                    onConnected_(this, onConnectedContext_, (int)ConnectError.ConnectError_Exception);
                    return;
                }

                // Set before BeginReceive, so a receive result processed afterwards is handled as
                // belonging to a connected socket.
                state_ = SocketState.Connected;
                singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] state(" + state_ + "), " + strLocalEndPoint_ + "<->" + strRemoteEndPoint_);

				AsyncReceiveContext_NoLock context = new AsyncReceiveContext_NoLock();
				context.s_ = client_;
                context.tcpSocket_ = this;
				context.receiveResultQueue_ = receiveResultQueue_;
				// The first read uses readBuffer_, replacing the context's default 1024-byte
				// buffer.
				context.buffer = readBuffer_;

                int connectResult = (int)ConnectError.ConnectError_Ok;
                try
				{
                    // The queue joins the collection before any result can be enqueued to it, and
                    // leaves again if BeginReceive throws.
                    singletonInstance_.dradavioClient_.recvQueueCollection_.Add(receiveResultQueue_);
				    client_.BeginReceive(context.buffer, 0, context.buffer.Length, 0, new AsyncCallback(TCPSocket_NoLock.OnAsyncReceived), context);
                }
                catch (Exception e)
				{
                    singletonInstance_.dradavioClient_.recvQueueCollection_.Remove(receiveResultQueue_);
					singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] state(" + state_ + "), ReceivePendingFailed (" +  e.Message + ") : " + strLocalEndPoint_ + "<->" + strRemoteEndPoint_);
                    // state_ stays Connected here; the failure is reported only through the result
                    // code passed to onConnected_.
                    connectResult = (int)ConnectError.ConnectError_StartReceivePendingFailed;
				}

                if (onConnected_ != null)
                {
                    onConnected_(this, onConnectedContext_, connectResult);
                }
            }
            else
            {
                // A failed connect closes the socket and forwards the result's error code, for
                // example ConnectError_SocketException, to onConnected_.
                singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.OnConnected] state(" + state_ + "), errorCode(" + errorCode + "), socketError(" + socketError + "), errorMsg(" + errorMsg + ")");
                client_.Close();
                onConnected_(this, onConnectedContext_, errorCode);
            }
        }


        //
        // Management functions
        //
        private bool IsConnected(SocketState state)
        {
            return (state != SocketState.Disconnected);
        }

        /// <summary>
        /// Always unregisters the receive queue, even when already disconnected, so later results
        /// are not drained. Repeated calls return true without calling onClose_ again.
        /// </summary>
        public override bool Close(int disconnectReason)
        {
            singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Close] : state(" + state_ + "), " + strLocalEndPoint_ + "<->" + strRemoteEndPoint_);

            /* Remove queue */
            singletonInstance_.dradavioClient_.recvQueueCollection_.Remove(receiveResultQueue_);

            // If we're not connected, close the socket of a connect still pending, then stop.
            if (!IsConnected(state_))
            {
                if (client_ != null) client_.Close();
                return true;
            }
            // Marked Disconnected before shutting down, so a nested Close from onClose_ or a later
            // receive error returns early instead of closing twice.
            state_ = SocketState.Disconnected;

            // Shutdown connection
            try
            {
                // Shutting down the send side first lets the peer see an orderly end of stream; a
                // SocketException here is only logged, and the socket is closed anyway.
                client_.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException e)
            {
                singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Shutdown] : state(" + state_ + "), + SocketException(" + e.ErrorCode.ToString() + "), " + strLocalEndPoint_ + "<->" + strRemoteEndPoint_);
            }

            client_.Close();

            /* Run callback */
            if (onClose_ != null)
            {
                onClose_(this, disconnectReason, onCloseContext_);
            }

            return true;
        }

        /// <summary>
        /// Called from InternalConnect's SocketException path only. Unlike Close, it changes no
        /// state and does not close the socket.
        /// </summary>
        private void OnNetworkError()
        {
            singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Shutdown] state(" + state_ + "), OnNetworkError");

            if (onNetworkError_ != null)
            {
                /* Run callback */
                onNetworkError_(this, onNetworkErrorContext_);
            }
        }

        private void OnSecurityError()
        {
            singletonInstance_.log_.DebugLog_WelrifenTcp("[TCPSocket.Shutdown] state(" + state_ + "), OnSecurityError");

            if (onNetworkError_ != null)
            {
                /* Run callback */
                onNetworkError_(this, onNetworkErrorContext_);
            }
        }
    	#endregion
   }
}
