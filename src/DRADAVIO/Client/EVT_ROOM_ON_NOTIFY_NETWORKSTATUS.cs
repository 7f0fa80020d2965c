/*
 * Defines a room event that carries a map from ulong keys to int values, with its id fixed by the
 * constructor.
 */
using System.Collections.Generic;
using DRADAVIO.ClientServer;

namespace DRADAVIO.Client
{
	public sealed class EVT_ROOM_ON_NOTIFY_NETWORKSTATUS : EVT_ROOM
	{
		/// <summary>
		/// Each new instance starts with its own empty map.
		/// </summary>
		public Dictionary<ulong, int> networkStatusList = new Dictionary<ulong, int>();
		
		public EVT_ROOM_ON_NOTIFY_NETWORKSTATUS() 
		{
			id = 196627;
		}
	}
} // namespace DRADAVIO.Client
