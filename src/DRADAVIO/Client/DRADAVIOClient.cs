using System.Collections.Generic;
using WELRIFEN;

namespace DRADAVIO.Client
{
	/// <summary>
	/// Creates the sockets and owns the queues through which they hand their worker-thread results
	/// to the main loop, which drains them in Update.
	/// </summary>
	public class DRADAVIOClient
	{
		Common.SingletonManager singletonInstance_ = new Common.SingletonManager();

		ConnectResultQueue connectResultQueue_ = new ConnectResultQueue();

		ReceiveResultQueue receiveResultQueue_ = new ReceiveResultQueue();

		/// <summary>
		/// The queue of each connected TCPSocket_NoLock, which adds it on connect and removes it on
		/// close.
		/// </summary>
		public List<ReceiveResultQueue_NoLock> recvQueueCollection_ = new List<ReceiveResultQueue_NoLock>();

		public DRADAVIOClient()
		{
			singletonInstance_.log_ = new Common.DebugLog();
			singletonInstance_.dradavioClient_ = this;
		}

		public ITCPSocket CreateTCPSocket()
		{
			return new TCPSocket(singletonInstance_);
		}

		public ITCPSocket CreateTCPSocket_NoLock()
		{
			return new TCPSocket_NoLock(singletonInstance_);
		}

		public ConnectResultQueue GetConnectResultQueue()
		{
			return connectResultQueue_;
		}

		public ReceiveResultQueue GetReceiveResultQueue()
		{
			return receiveResultQueue_;
		}

		/// <summary>
		/// Called by the caller's main loop once a frame: runs every queued connect and receive
		/// result on this thread, so the sockets' handlers never run on a worker thread.
		/// </summary>
		public void Update()
		{
			ITCPSocket.ConnectResult connectResult;
			while (connectResultQueue_.TryDequeue(out connectResult))
			{
				connectResult.onConnectedCallback(connectResult.socket_, connectResult.errorCode, connectResult.socketErrorCode, connectResult.errorMessage, connectResult.stackTrace);
			}

			ReceiveResultQueue.ReceiveResult receiveResult;
			while (receiveResultQueue_.TryDequeue(out receiveResult))
			{
				receiveResult.tcpSocket.OnReceived(receiveResult.buffer, receiveResult.bytes, receiveResult.errorCode, receiveResult.socketErrorCode, receiveResult.errorMessage);
			}

			// A copy is walked because a handler's Close removes its queue; a removed queue is
			// drained no further.
			foreach (ReceiveResultQueue_NoLock queue in recvQueueCollection_.ToArray())
			{
				ReceiveResultQueue_NoLock.ReceiveResult result;
				while (recvQueueCollection_.Contains(queue) && queue.TryDequeue(out result))
				{
					result.tcpSocket.OnReceived(result.buffer, result.bytes, result.errorCode, result.socketErrorCode, result.errorMessage);
				}
			}
		}
	}
} // namespace DRADAVIO.Client
