#pragma warning disable 1591 // Disable warnings

namespace WELRIFEN.TCP_TP
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using XDR;
	using XDR.EVT;
	using XDR.Translator;

	internal sealed class ReqConnect : IMessage
	{
		public const int nMsgID = 103579626;
		/// <summary>
		/// When true, the message is embedded in another one, and its ID is neither written,
		/// counted nor checked.
		/// </summary>
		private bool bSubMessageFlag;
		
		public ReqConnect()
		{
			bSubMessageFlag = false;
		}
		
		public override int GetID()
		{
			return nMsgID;
		}
		
		public override string GetName()
		{
			return "ReqConnect";
		}
		
		public override int GetLength()
		{
			int nLength = 0;
			if ( bSubMessageFlag == false )
			{
				// The ID is the only content, so the length is zero when the sub-message flag is
				// set.
				nLength += Serializer.GetIntLength( nMsgID );
			}
			return nLength;
		}

		public override void Save( BinaryWriter stream )
		{
			if ( bSubMessageFlag == false )
			{
				stream.Write( IPAddress.HostToNetworkOrder( nMsgID ) );
			}
		}

		public override void Load( BinaryReader stream )
		{
			if ( bSubMessageFlag == false )
			{
				// Converted back from the big-endian order in which Save writes the ID.
				int nID = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
				if ( nID != nMsgID )
				{
					throw (new XDRException("ReqConnect.Load() - Invalid message identifier"));
				}
			}
		}

		public override void SetSubMessageFlag(bool bSubMessageFlag)
		{
			this.bSubMessageFlag = bSubMessageFlag;
		}

		public override bool GetSubMessageFlag()
		{
			return bSubMessageFlag;
		}
	}



	internal sealed class AnsConnect : IMessage
	{
		public const int nMsgID = 25546842;
		private bool bSubMessageFlag;
        public uint errorCode;

		public AnsConnect()
		{
			bSubMessageFlag = false;
		}
		
		public override int GetID()
		{
			return nMsgID;
		}
		
		public override string GetName()
		{
			return "AnsConnect";
		}
		
		public override int GetLength()
		{
			int nLength = 0;
			if ( bSubMessageFlag == false )
			{
				nLength += Serializer.GetIntLength( nMsgID );
			}
            // The error code is counted whether or not the ID is included, and it follows the ID
            // on the wire.
            nLength += Serializer.GetUIntLength(errorCode);
			return nLength;
		}

		public override void Save( BinaryWriter stream )
		{
			if ( bSubMessageFlag == false )
			{
				stream.Write( IPAddress.HostToNetworkOrder( nMsgID ) );
			}
            Serializer.SaveUInt(stream, errorCode);
		}

		public override void Load( BinaryReader stream )
		{
			if ( bSubMessageFlag == false )
			{
				int nID = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
				if ( nID != nMsgID )
				{
					throw (new XDRException("AnsConnect.Load() - Invalid message identifier"));
				}
			}
            // Read after the ID check, in the same position where Save writes it.
            errorCode = Serializer.LoadUInt(stream);
		}

		public override void SetSubMessageFlag(bool bSubMessageFlag)
		{
			this.bSubMessageFlag = bSubMessageFlag;
		}

		public override bool GetSubMessageFlag()
		{
			return bSubMessageFlag;
		}
	}



	internal sealed class ReqSecureConnect : IMessage
	{
		public const int nMsgID = 238636794;
		private bool bSubMessageFlag;
		public List<byte> n = new List<byte>();
		public List<byte> e = new List<byte>();

		public ReqSecureConnect()
		{
			bSubMessageFlag = false;
		}
		
		public override int GetID()
		{
			return nMsgID;
		}
		
		public override string GetName()
		{
			return "ReqSecureConnect";
		}
		
		public override int GetLength()
		{
			int nLength = 0;
			if ( bSubMessageFlag == false )
			{
				nLength += Serializer.GetIntLength( nMsgID );
			}
			// Each count prefix takes a fixed 4 bytes, matching the raw int that Save writes; with
			// two lists that is 8 bytes before any elements.
			nLength += 4;
			foreach ( byte e0 in n )
			{
				nLength += Serializer.GetByteLength( e0 );
			}
			nLength += 4;
			foreach ( byte e1 in e )
			{
				nLength += Serializer.GetByteLength( e1 );
			}
			return nLength;
		}

		public override void Save( BinaryWriter stream )
		{
			if ( bSubMessageFlag == false )
			{
				stream.Write( IPAddress.HostToNetworkOrder( nMsgID ) );
			}
			// The count is written as a raw big-endian int rather than through Serializer, so Load
			// reads it with ReadInt32 and NetworkToHostOrder.
			stream.Write( IPAddress.HostToNetworkOrder( n.Count ) );
			foreach ( byte e0 in n )
			{
				Serializer.SaveByte( stream, e0 );
			}
			stream.Write( IPAddress.HostToNetworkOrder( e.Count ) );
			foreach ( byte e1 in e )
			{
				Serializer.SaveByte( stream, e1 );
			}
		}

		public override void Load( BinaryReader stream )
		{
			if ( bSubMessageFlag == false )
			{
				int nID = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
				if ( nID != nMsgID )
				{
					throw (new XDRException("ReqSecureConnect.Load() - Invalid message identifier"));
				}
			}
			// Cleared first, so loading into a reused instance replaces the old contents instead
			// of appending to them; a count of zero or less leaves the list empty.
			n.Clear();
			int nCount1 = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
			for ( int i0 = 0 ; i0 < nCount1; i0++ )
			{
				byte e0 = Serializer.LoadByte(stream);
				n.Add( e0 );
			}
			e.Clear();
			int nCount2 = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
			for ( int i1 = 0 ; i1 < nCount2; i1++ )
			{
				byte e1 = Serializer.LoadByte(stream);
				e.Add( e1 );
			}
		}

		public override void SetSubMessageFlag(bool bSubMessageFlag)
		{
			this.bSubMessageFlag = bSubMessageFlag;
		}

		public override bool GetSubMessageFlag()
		{
			return bSubMessageFlag;
		}
	}



	internal sealed class AnsSecureConnect : IMessage
	{
		public const int nMsgID = 170189178;
		private bool bSubMessageFlag;
        public uint errorCode;
		public List<byte> IV = new List<byte>();
		public List<byte> Key_Cipher = new List<byte>();
		public List<byte> Key_SHA1 = new List<byte>();

		public AnsSecureConnect()
		{
			bSubMessageFlag = false;
		}
		
		public override int GetID()
		{
			return nMsgID;
		}
		
		public override string GetName()
		{
			return "AnsSecureConnect";
		}
		
		public override int GetLength()
		{
			int nLength = 0;
			if ( bSubMessageFlag == false )
			{
				nLength += Serializer.GetIntLength( nMsgID );
			}
			nLength += 4;
			foreach ( byte e0 in IV )
			{
				nLength += Serializer.GetByteLength( e0 );
			}
			nLength += 4;
			foreach ( byte e1 in Key_Cipher )
			{
				nLength += Serializer.GetByteLength( e1 );
			}
			nLength += 4;
			foreach ( byte e2 in Key_SHA1 )
			{
				nLength += Serializer.GetByteLength( e2 );
			}
			// errorCode is counted last, matching Save, which writes it after the three lists.
			nLength += Serializer.GetUIntLength(errorCode);
			return nLength;
		}

		public override void Save( BinaryWriter stream )
		{
			if ( bSubMessageFlag == false )
			{
				stream.Write( IPAddress.HostToNetworkOrder( nMsgID ) );
			}
			stream.Write( IPAddress.HostToNetworkOrder( IV.Count ) );
			foreach ( byte e0 in IV )
			{
				Serializer.SaveByte( stream, e0 );
			}
			stream.Write( IPAddress.HostToNetworkOrder( Key_Cipher.Count ) );
			foreach ( byte e1 in Key_Cipher )
			{
				Serializer.SaveByte( stream, e1 );
			}
			stream.Write( IPAddress.HostToNetworkOrder( Key_SHA1.Count ) );
			foreach ( byte e2 in Key_SHA1 )
			{
				Serializer.SaveByte( stream, e2 );
			}
            // Written after Key_SHA1, so a reader must consume all three lists before the error
            // code; Load follows the same order.
            Serializer.SaveUInt(stream, errorCode);
		}

		public override void Load( BinaryReader stream )
		{
			if ( bSubMessageFlag == false )
			{
				int nID = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
				if ( nID != nMsgID )
				{
					throw (new XDRException("AnsSecureConnect.Load() - Invalid message identifier"));
				}
			}
			// Each list is cleared before it is read, so a reused instance holds only the newly
			// loaded bytes.
			IV.Clear();
			int nCount1 = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
			for ( int i0 = 0 ; i0 < nCount1; i0++ )
			{
				byte e0 = Serializer.LoadByte(stream);
				IV.Add( e0 );
			}
			Key_Cipher.Clear();
			int nCount2 = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
			for ( int i1 = 0 ; i1 < nCount2; i1++ )
			{
				byte e1 = Serializer.LoadByte(stream);
				Key_Cipher.Add( e1 );
			}
			Key_SHA1.Clear();
			int nCount3 = IPAddress.NetworkToHostOrder( stream.ReadInt32() );
			for ( int i2 = 0 ; i2 < nCount3; i2++ )
			{
				byte e2 = Serializer.LoadByte(stream);
				Key_SHA1.Add( e2 );
			}
            errorCode = Serializer.LoadUInt(stream);
		}

		public override void SetSubMessageFlag(bool bSubMessageFlag)
		{
			this.bSubMessageFlag = bSubMessageFlag;
		}

		public override bool GetSubMessageFlag()
		{
			return bSubMessageFlag;
		}
	}
}
