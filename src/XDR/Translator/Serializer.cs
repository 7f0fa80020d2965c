namespace XDR.Translator
{
	using System;
	using System.IO;
	using System.Net;

	/// <summary>
	/// Wire form of the message fields: integers big-endian like the message IDs, a byte as itself.
	/// </summary>
	public static class Serializer
	{
		public static int GetIntLength( int value )
		{
			return 4;
		}

		public static int GetUIntLength( uint value )
		{
			return 4;
		}

		public static int GetByteLength( byte value )
		{
			return 1;
		}

		public static void SaveUInt( BinaryWriter stream, uint value )
		{
			stream.Write( IPAddress.HostToNetworkOrder( (int)value ) );
		}

		public static uint LoadUInt( BinaryReader stream )
		{
			return (uint)IPAddress.NetworkToHostOrder( stream.ReadInt32() );
		}

		public static void SaveByte( BinaryWriter stream, byte value )
		{
			stream.Write( value );
		}

		public static byte LoadByte( BinaryReader stream )
		{
			return stream.ReadByte();
		}
	}
}
