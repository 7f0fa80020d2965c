namespace XDR
{
	using System;

	/// <summary>
	/// Thrown when a stream does not hold the message being loaded.
	/// </summary>
	public class XDRException : Exception
	{
		public XDRException(string message)
			: base(message)
		{
		}
	}
}
