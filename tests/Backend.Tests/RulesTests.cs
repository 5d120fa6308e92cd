/*
 * Runs the library's permission, request-parsing, SQL-building, paging and date rules in the test
 * process itself, with no server or MediaMonkey running. Each test feeds chosen inputs to one
 * helper and checks its output, including edge cases such as concatenated requests, empty query
 * parts, offsets past the end and impossible dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Client;
using MediaMonkey_Remote_Library.Communication.Helpers;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MMRemote5_Library.Helpers;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The rules the server's jobs rest on, run in this process.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// The smallest request CanExecute needs: a command number and version 100.
        /// </summary>
        private static NetworkRequest Request(Commands c) => NetworkRequest.Deserialize("{\"c\":" + (int)c + ",\"cv\":100}");

        [Fact]
        public void CanExecuteFollowsEachCommandsPermission()
        {
            // Read plus add-to-end only. The checks show that this allows appending and browsing
            // but not play-next, playback, computer control, shuffling or playlist edits.
            var client = new RemoteClient { Permissions = new RemoteClientPermissions { Read = true, AddToEndOfPlaylist = true } };
            Assert.True(CommandHelper.CanExecute(client, Request(Commands.PlayLibraryNodeLast)));
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.PlayLibraryNodeNext)));
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.Play)));
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.ComputerScreenOff)));
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.RandomizeNowPlaying)));
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.AddParentStartPlayingThis)));
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.AddToPlaylist)));
            Assert.True(CommandHelper.CanExecute(client, Request(Commands.GetLibraryContents)));

            client.Permissions.Read = false;
            // Without Read, even browsing is refused.
            Assert.False(CommandHelper.CanExecute(client, Request(Commands.GetLibraryContents)));
        }

        [Fact]
        public void PermissionTogglesKeepTheirLinks()
        {
            // Setting a wider right also sets its narrower one and Read. ModifyPlaylist gives
            // AddToEndOfPlaylist, ComputerFull gives ComputerLimited, and ModifyLibrary gives
            // EditRating.
            var p = new RemoteClientPermissions { ModifyPlaylist = true, ComputerFull = true, ModifyLibrary = true };
            Assert.True(p.AddToEndOfPlaylist && p.ComputerLimited && p.EditRating);
            Assert.True(p.Read);

            p.AddToEndOfPlaylist = false;
            p.ComputerLimited = false;
            p.EditRating = false;
            // Clearing a narrower right takes the wider one with it.
            Assert.False(p.ModifyPlaylist || p.ComputerFull || p.ModifyLibrary);

            p.MediaControls = true;
            p.Read = false;
            // Clearing Read clears every right, MediaControls included, so None() holds.
            Assert.True(p.None());
            Assert.False(p.Read);
        }

        [Fact]
        public void DeserializeTakesTheFirstOfSeveralRequests()
        {
            // Two JSON objects back to back; only the first is parsed, and its argument "1" reads
            // as the int 1.
            var req = NetworkRequest.Deserialize("{\"c\":15,\"cv\":100,\"a\":[\"1\"]}{\"c\":3,\"cv\":100}");
            Assert.True(req.Valid);
            Assert.Equal(Commands.GetVersion, req.Command);
            Assert.Equal(1, req.GetArgumentAsInt(0));

            // A request in the "v?" form is read as TooOldClient with the version number it
            // carries, and is not valid.
            var old = NetworkRequest.Deserialize("v?9?4.2");
            Assert.Equal((Commands.TooOldClient, 9, false), (old.Command, old.CommunicationVersion, old.Valid));
            Assert.False(NetworkRequest.Deserialize("{\"c\":").Valid);
        }

        [Fact]
        public void DbHelperBuildsQueryParts()
        {
            // Single quotes are doubled, and %, _ and @ each get an '@' before them: "100%"
            // becomes "100@%".
            Assert.Equal("it''s 100@% @_x@@", DbHelper.EscapeQuery("it's 100% _x@"));
            // The arguments are where, order, offset and limit; the output is " WHERE a = 1 ORDER
            // BY b LIMIT 5 OFFSET 10". Empty parts and zeros produce no text at all.
            Assert.Equal(" WHERE a = 1 ORDER BY b LIMIT 5 OFFSET 10", DbHelper.AddExtras("a = 1", "b", 10, 5));
            Assert.Equal("", DbHelper.AddExtras("", "", 0, 0));
            // A where part that already begins with WHERE throws.
            Assert.Throws<Exception>(() => DbHelper.AddWhere("WHERE a = 1"));
        }

        [Fact]
        public void ListLimiterPagesListsLaidEndToEnd()
        {
            // The lists hold 0..2, nothing, 3..6, 7 and 8..12, so end to end they are 0..12.
            var lists = new[] { Enumerable.Range(0, 3), Enumerable.Range(3, 0), Enumerable.Range(3, 4), Enumerable.Range(7, 1), Enumerable.Range(8, 5) };
            var all = lists.SelectMany(l => l).ToList();
            // (20, 3) starts past the end, and (4, 0) and (0, 0) use limit 0, meaning no limit.
            foreach (var (offset, limit) in new[] { (0, 2), (2, 3), (5, 10), (11, 4), (20, 3), (4, 0), (0, 0) })
            {
                var limiter = new ListLimiter<int>(offset, limit, true);
                // Stops offering lists once the limiter says it has all it needs.
                foreach (var list in lists.Where(l => !limiter.IsFinished))
                {
                    // Each list answers as SQL would: from the asked offset, at most the asked limit (0: all).
                    var rows = list.Skip(limiter.CurrentOffset);
                    // For (2, 3): list one gives [2] and the empty list gives nothing. The offset
                    // is then used up and one row is still wanted, so list three gives [3, 4].
                    limiter.Append(limiter.CurrentLimit > 0 ? rows.Take(limiter.CurrentLimit) : rows);
                }
                // The limiter must equal one flat Skip/Take over all rows, with a limit below 1
                // meaning all.
                var expected = all.Skip(offset).Take(limit < 1 ? int.MaxValue : limit);
                Assert.Equal(expected, limiter.List);
            }
        }

        [Fact]
        public void LibraryNodeReadsDatesAndTimes()
        {
            // A zero month and day read as 1 January of the year.
            Assert.True(LibraryNode.ParseDate("20050000", out var year));
            Assert.Equal(new DateTime(2005, 1, 1), year);
            // Day 31 of February is pulled back to the last day, the 28th in 1999.
            Assert.True(LibraryNode.ParseDate("19990231", out var clamped));
            Assert.Equal(new DateTime(1999, 2, 28), clamped);
            Assert.False(LibraryNode.ParseDate("-1", out _));
            Assert.False(LibraryNode.ParseDate("", out _));
            // Too short for yyyyMMdd, so it fails.
            Assert.False(LibraryNode.ParseDate("1231", out _));

            // Milliseconds become m:ss; 9400 ms drops the fraction to 0:09. From an hour up, the
            // form is h:mm:ss.
            Assert.Equal("3:35", LibraryNode.ParseTime(215000));
            Assert.Equal("0:09", LibraryNode.ParseTime(9400));
            Assert.Equal("1:02:03", LibraryNode.ParseTime(3723000));
        }
    }
}
