using System.Collections.Generic;
using WELRIFEN;

namespace DRADAVIO.Client
{
	/// <summary>
	/// Connect and name resolution results, enqueued on worker threads and dequeued by the main
	/// loop, under a lock.
	/// </summary>
	public class ConnectResultQueue
	{
		Queue<ITCPSocket.ConnectResult> queue_ = new Queue<ITCPSocket.ConnectResult>();

		public void Enqueue(ITCPSocket.ConnectResult result)
		{
			lock (queue_)
			{
				queue_.Enqueue(result);
			}
		}

		public bool TryDequeue(out ITCPSocket.ConnectResult result)
		{
			lock (queue_)
			{
				return queue_.TryDequeue(out result);
			}
		}
	}
} // namespace DRADAVIO.Client
