namespace XDR
{
	using System;
	using System.IO;

	/// <summary>
	/// Base of the wire messages. A top-level message starts with its big-endian ID; a sub-message
	/// is written without it.
	/// </summary>
	public abstract class IMessage
	{
		public abstract int GetID();

		public abstract string GetName();

		public abstract int GetLength();

		public abstract void Save( BinaryWriter stream );

		public abstract void Load( BinaryReader stream );

		public abstract void SetSubMessageFlag(bool bSubMessageFlag);

		public abstract bool GetSubMessageFlag();
	}
}
