using DRADAVIO.Client;

namespace Common
{
	/// <summary>
	/// The shared instances a socket reaches through the one manager its client hands it.
	/// </summary>
	public class SingletonManager
	{
		public DebugLog log_;

		public DRADAVIOClient dradavioClient_;
	}
} // namespace Common
