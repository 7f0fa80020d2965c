using System;
using System.IO;

namespace WELRIFEN
{
	/// <summary>
	/// Growing byte buffer: a socket appends what it receives, and SendStream sends what it holds.
	/// </summary>
	public class WELRIFENStream
	{
		MemoryStream stream_ = new MemoryStream();

		public void Write(byte[] buffer, int count)
		{
			stream_.Write(buffer, 0, count);
		}

		public void Reset()
		{
			stream_.SetLength(0);
		}

		public byte[] GetByteArray()
		{
			return stream_.ToArray();
		}

		public uint GetLength()
		{
			return (uint)stream_.Length;
		}
	}
}
