/*
 * Classifies remote commands for the request pipeline: whether a command needs MediaMonkey
 * running, a readable label, and whether a client's permissions allow a request. All three are
 * stateless switches over the Commands enum. CanExecute first demands read access, then maps each
 * group of commands to one permission flag.
 */
using MediaMonkey_Remote_Library.Communication.Client;
using MediaMonkey_Remote_Library.Communication.Network;
using NLog;

namespace MediaMonkey_Remote_Library.Communication.Helpers
{
	public static class CommandHelper
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Playback, volume, playlist, library and status commands return true. Any command not
		/// listed, including the computer power commands, falls to false.
		/// </summary>
		public static bool NeedsMediaMonkey(Commands cmd)
		{
			// Only wakes it up
			switch (cmd)
			{
				case Commands.Play:
				case Commands.Pause:
				case Commands.Toggle:
				case Commands.Stop:
				case Commands.NextSong:
				case Commands.PreviousSong:
				case Commands.SystemVolume: // Needed because it mutes/unmutes.
				case Commands.MMVolume: // Needed because it mutes/unmutes.
				case Commands.Playback:
				case Commands.StopAfterCurrent:
				case Commands.ToggleShuffle:
				case Commands.ToggleContinuous:
				case Commands.ToggleAutoDJ:
				case Commands.SetRating:
				case Commands.MoveTo:
				case Commands.GetAlbumArtAsBytes:
				case Commands.GetRootLibraryNodes:
				case Commands.GetLibraryContents:
				case Commands.PlayLibraryNode:
				case Commands.PlayLibraryNodeNext:
				case Commands.PlayLibraryNodeLast:
				case Commands.PlayLibraryNodes:
				case Commands.PlayLibraryNodesNext:
				case Commands.PlayLibraryNodesLast:
				case Commands.RemoveByIndex:
				case Commands.Duplicate:
				case Commands.ClearPlaylist:
				case Commands.GetStatus:
				case Commands.GetMultipleSongDetails:
				case Commands.SetBalance:
				case Commands.GetListsFromDB:
				case Commands.GetTrackDetails:
				case Commands.SavePlaylist:
				case Commands.RemoveMultipleFromPlaylist:
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Only eight commands have a hand-written label. Any other falls back to the enum member
		/// name and logs a warning, so Commands.NextSong yields "NextSong".
		/// </summary>
		public static string GetFriendlyName(Commands command)
		{
			switch (command)
			{
				case Commands.Stop:
					return "Stop playback";
				case Commands.StopAfterCurrent:
					return "Stop playback after current";
				case Commands.Play:
					return "Start playback";
				case Commands.Pause:
					return "Pause playback";

				case Commands.ComputerShutDown:
					return "Shut down computer";
				case Commands.ComputerHibernate:
					return "Hibernate computer";
				case Commands.ComputerLock:
					return "Lock computer";
				case Commands.ComputerSleep:
					return "Put computer to sleep";

				default:
					logger.Warn($"Asked for GetFriendlyName of unknown command: {command}");
					return command.ToString();
			}
		}

		/// <summary>
		/// Both the client's Permissions and the request are dereferenced directly, so neither may
		/// be null. A client without Read gets false even for commands that would reach the default
		/// branch.
		/// </summary>
		public static bool CanExecute(RemoteClient client, NetworkRequest req)
		{
			var perm = client.Permissions;
			var cmd = req.Command;

			// All need read access for sure!
			if (!perm.Read)
			{
				return false;
			}

			switch (cmd)
			{
				// Check for playlist modification permission
				case Commands.MoveTo:
				case Commands.PlayLibraryNode:
				case Commands.PlayLibraryNodeNext:
				case Commands.RemoveByIndex:
				case Commands.Duplicate:
				case Commands.ClearPlaylist:
				case Commands.RemoveMultipleFromPlaylist:
				case Commands.PlayLibraryNodes:
				case Commands.PlayLibraryNodesNext:
				case Commands.AddParentStartPlayingThis:
				case Commands.RandomizeNowPlaying:
					// Inserting, reordering or clearing needs ModifyPlaylist. Appending through
					// the Last variants below is checked only against AddToEndOfPlaylist, so a
					// client may append without being able to reorder.
					return perm.ModifyPlaylist;

				// Check for playlist add permission too!
				case Commands.PlayLibraryNodeLast:
				case Commands.PlayLibraryNodesLast:
					return perm.AddToEndOfPlaylist;

				// Check for playback change permission
				case Commands.Play:
				case Commands.Pause:
				case Commands.Toggle:
				case Commands.Stop:
				case Commands.NextSong:
				case Commands.PreviousSong:
				case Commands.Playback:
				case Commands.StopAfterCurrent:
				case Commands.ToggleShuffle:
				case Commands.ToggleContinuous:
				case Commands.ToggleAutoDJ:
					return perm.MediaControls;

				// Volume change permission
				case Commands.SystemVolume:
				case Commands.MMVolume:
					return perm.EditVolumes;

				// Rating change permission
				case Commands.SetRating:
					return perm.EditRating;

				// Computer full level permission
				case Commands.ComputerHibernate:
				case Commands.ComputerSleep:
				case Commands.ComputerLock:
				case Commands.ComputerShutDown:
				case Commands.ComputerRestart:
				case Commands.KillMediaMonkey:
				case Commands.LaunchUpdate:
					// ComputerFull and ComputerLimited are checked independently. Holding
					// ComputerFull alone does not grant the screen and start commands below.
					return perm.ComputerFull;

				// Computer limited can do these
				case Commands.ComputerScreenOff:
				case Commands.ComputerScreenOn:
				case Commands.StartMediaMonkey:
				case Commands.ComputerBlackScreen:
				case Commands.ComputerScreenSaver:
					return perm.ComputerLimited;

				// Balance is grouped with the equalizer rather than with volume, so EditVolumes
				// alone does not allow SetBalance.
				case Commands.SetBalance:
				case Commands.GetEqualizerPresets:
				case Commands.SetEqualizerPreset:
					return perm.ModifyEqualizer;

				case Commands.SavePlaylist:
				case Commands.AddToPlaylist:
					return perm.ModifyLibrary;

				case Commands.SetSleepTimer:
					return perm.SetSleepTimer;

				// Unlisted commands such as GetStatus or GetTrackDetails are allowed once Read
				// holds.
				default:
					return true;
			}
		}
	}
}
