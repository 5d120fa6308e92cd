/*
 * MediaMonkey availability states, from running and connected to not running.
 */
namespace MediaMonkey_Remote_Library.MediaMonkey
{
	public enum MediaMonkeyStatus
	{
		RunningAndConnected,
		RunningButUnconnectable,
		NotRunning,
		Sleeping
	}
}
