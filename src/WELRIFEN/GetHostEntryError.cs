namespace WELRIFEN
{
	/// <summary>
	/// Codes of a name resolution result, matching ConnectError's numbers.
	/// </summary>
	public enum GetHostEntryError
	{
		GetHostEntryError_Ok = 0,
		GetHostEntryError_Exception = 3,
	}
}
