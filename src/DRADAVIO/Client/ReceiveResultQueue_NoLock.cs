using System.Collections.Concurrent;
using WELRIFEN;

namespace DRADAVIO.Client
{
	/// <summary>
	/// Receive results of one TCPSocket_NoLock, enqueued on worker threads and dequeued by the main
	/// loop without a lock.
	/// </summary>
	public class ReceiveResultQueue_NoLock
	{
		public class ReceiveResult
		{
			public TCPSocket_NoLock tcpSocket;
			public int errorCode;
			public int socketErrorCode;
			public string errorMessage;
			public int bytes;
			public byte[] buffer;
		}

		ConcurrentQueue<ReceiveResult> queue_ = new ConcurrentQueue<ReceiveResult>();

		public void Enqueue(ReceiveResult result)
		{
			queue_.Enqueue(result);
		}

		public bool TryDequeue(out ReceiveResult result)
		{
			return queue_.TryDequeue(out result);
		}
	}
} // namespace DRADAVIO.Client
