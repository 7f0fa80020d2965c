using System;

using WELRIFEN;

namespace Common
{
	/// <summary>
	/// Debug log of the TCP layer, written to standard error; packets are written as hex.
	/// </summary>
	public class DebugLog
	{
		public void DebugLog_WelrifenTcp(string message)
		{
			Console.Error.WriteLine(message);
		}

		/// <summary>
		/// The bytes sent: count bytes of bytes from offset.
		/// </summary>
		public void DebugLog_WelrifenTcp_Packet(byte[] bytes, uint offset, uint count)
		{
			Console.Error.WriteLine("[send " + count + "] " + BitConverter.ToString(bytes, (int)offset, (int)count));
		}

		/// <summary>
		/// The bytes received: the first count bytes of buffer, which stream now holds.
		/// </summary>
		public void DebugLog_WelrifenTcp_Packet(WELRIFENStream stream, byte[] buffer, int bytes, int count)
		{
			Console.Error.WriteLine("[recv " + bytes + ", stream " + stream.GetLength() + "] " + BitConverter.ToString(buffer, 0, count));
		}
	}
} // namespace Common
