namespace DRADAVIO.ClientServer
{
	/// <summary>
	/// Base of the room events; each event sets its own id.
	/// </summary>
	public class EVT_ROOM
	{
		public int id;
	}
} // namespace DRADAVIO.ClientServer
