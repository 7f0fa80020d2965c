namespace WELRIFEN
{
	/// <summary>
	/// Codes passed to onConnected_, the same numbers TCPSocket.OnConnected lists.
	/// </summary>
	public enum ConnectError
	{
		ConnectError_Ok = 0,
		ConnectError_NormalClose = 1,
		ConnectError_SocketException = 2,
		ConnectError_Exception = 3,
		ConnectError_StartReceivePendingFailed = 4,
	}
}
