/*
 * Volume control contract: a mute flag and an integer volume level.
 */
namespace MediaMonkey_Remote_Library.Windows.Volume
{
	public interface IVolume
	{
		bool Mute { get; set; }
		int Volume { get; set; }
	}
}
