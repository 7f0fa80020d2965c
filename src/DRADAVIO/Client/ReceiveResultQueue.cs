using System.Collections.Generic;
using WELRIFEN;

namespace DRADAVIO.Client
{
	/// <summary>
	/// Receive results of every TCPSocket, enqueued on worker threads and dequeued by the main
	/// loop, under a lock.
	/// </summary>
	public class ReceiveResultQueue
	{
		public class ReceiveResult
		{
			public TCPSocket tcpSocket;
			public int errorCode;
			public int socketErrorCode;
			public string errorMessage;
			public int bytes;
			public byte[] buffer;
		}

		Queue<ReceiveResult> queue_ = new Queue<ReceiveResult>();

		public void Enqueue(ReceiveResult result)
		{
			lock (queue_)
			{
				queue_.Enqueue(result);
			}
		}

		public bool TryDequeue(out ReceiveResult result)
		{
			lock (queue_)
			{
				return queue_.TryDequeue(out result);
			}
		}
	}
} // namespace DRADAVIO.Client
