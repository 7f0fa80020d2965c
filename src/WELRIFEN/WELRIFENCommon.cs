namespace WELRIFEN
{
	public static class WELRIFENCommon
	{
		// Close reason for a receive error that has no reason of its own.
		public const int CLOSE_REASON_DEFAULT = -1;
	}
}
