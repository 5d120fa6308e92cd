/*
 * States a network listener can report, including two failure kinds.
 */
namespace MediaMonkey_Remote_Library.Communication.Server
{
	public enum ListenerStatus
	{
		Running,
		Stopped,
		PortBusyException,
		GeneralException,
		Sleeping
	}
}
