namespace XDR.EVT
{
	/// <summary>
	/// Reasons a socket passes to its close handler.
	/// </summary>
	public enum CloseEvent
	{
		CLOSE_REASON_NETWORK_ERROR = 1130250,
		CLOSE_REASON_RECEIVE_SOCKET_DISPOSED = 1130252,
	}
}
