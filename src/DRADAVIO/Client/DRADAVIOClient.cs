using System.Collections.Generic;
using WELRIFEN;

namespace DRADAVIO.Client
{
	/// <summary>
	/// Owns the queues through which the sockets hand their worker-thread results to the main loop.
	/// </summary>
	public class DRADAVIOClient
	{
		ConnectResultQueue connectResultQueue_ = new ConnectResultQueue();

		ReceiveResultQueue receiveResultQueue_ = new ReceiveResultQueue();

		/// <summary>
		/// The queue of each connected TCPSocket_NoLock, which adds it on connect and removes it on
		/// close.
		/// </summary>
		public List<ReceiveResultQueue_NoLock> recvQueueCollection_ = new List<ReceiveResultQueue_NoLock>();

		public ConnectResultQueue GetConnectResultQueue()
		{
			return connectResultQueue_;
		}

		public ReceiveResultQueue GetReceiveResultQueue()
		{
			return receiveResultQueue_;
		}
	}
} // namespace DRADAVIO.Client
