/*
 * Turns a search request held in a JObject into library listings and counts. ExtractAdditionals
 * reads "type" as a SearchType and "query" as escaped free text, and turns every other key found
 * in _queries into a field filter, joined with AND. GetItems and GetItemCount branch on the type.
 * Everything and Folders use only the free query text, while Genres, Artists, Albums and Tracks
 * use the field filters. A search can be listed and counted but not turned into a play query.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MMRemote5_Library.Helpers;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class Search : LibraryItemBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps request keys to where templates, where {0} receives escaped text or a normalized
        /// number. Keys not listed here, such as "type" and "query", add no filter. Example: "year"
        /// 1999 gives Year &gt;= 1999 * 10000 AND Year &lt; 1999 * 10000 + 10000.
        /// </summary>
        private readonly Dictionary<string, string> _queries = new Dictionary<string, string>
        {
            {"title", "SongTitle LIKE \"%{0}%\""},
            {"album", "Album LIKE \"%{0}%\""},
            {"artist", "(Artist LIKE \"%{0}%\" OR AlbumArtist LIKE \"%{0}%\")"},
            {"albumartist", "AlbumArtist LIKE \"%{0}%\""},
            {"genre", "Genre LIKE \"%{0}%\""},
            {"genreName", "GenreName LIKE \"%{0}%\""},
            {"comment", "Comment LIKE \"%{0}%\""},
            {"ratingLarger", "Rating > {0}"},
            {"playcountLarger", "PlayCounter > {0}"},
            {"ratingLess", "Rating < {0}"},
            {"playcountLess", "PlayCounter < {0}"},
            {"ratingEqual", "Rating = {0}"},
            {"playcountEqual", "PlayCounter = {0}"},
            {"year", "Year >= {0} * 10000 AND Year < {0} * 10000 + 10000"},
            {"custom1", "Custom1 LIKE \"%{0}%\""},
            {"custom2", "Custom2 LIKE \"%{0}%\""},
            {"custom3", "Custom3 LIKE \"%{0}%\""},
            {"custom4", "Custom4 LIKE \"%{0}%\""},
            {"custom5", "Custom5 LIKE \"%{0}%\""},
            {"filename", "SongPath LIKE \"%{0}%\""},
            {"publisher", "Publisher LIKE \"%{0}%\""},
            {"lyricist", "Lyricist LIKE \"%{0}%\""},
            {"lyrics", "Lyrics LIKE \"%{0}%\""},
            {"conductor", "Conductor LIKE \"%{0}%\""},
            {"remixer", "Remixer LIKE \"%{0}%\""},
            {"tempo", "Tempo LIKE \"%{0}%\""},
            {"mood", "Mood LIKE \"%{0}%\""},
            {"quality", "Quality LIKE \"%{0}%\""},
            {"occasion", "Occasion LIKE \"%{0}%\""},
            {"description", "Description LIKE \"%{0}%\""}
        };

        /// <summary>
        /// Values for these keys go through FormatNumber instead of text escaping, because their
        /// templates insert {0} without quotes.
        /// </summary>
        private static readonly HashSet<string> _numericQueries = new HashSet<string>
        {
            "ratingLarger", "playcountLarger", "ratingLess", "playcountLess", "ratingEqual", "playcountEqual", "year"
        };

        public Search(MediaMonkey.Controller c) : base(c, DataType.Search)
        {
        }

        public override Task<LibraryNode> GetRootNode()
        {
            return Task.FromResult(new LibraryNode
            {
                Title = "Search",
                ID = "search",
                Artist = "No search performed yet.",
                DataType = DataType.Search
            });
        }


        public override async Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // Without arguments there is no type or query to search with.
            if (additionalData == null) throw new ArgumentException("No search arguments!");

            string query;
            var whereArguments = ExtractAdditionals(additionalData, out query, out var type);

            logger.Debug("Received search query: " + whereArguments);

            if (type == SearchType.Everything)
            {
                // The field filters are ignored here. Categories are queried in a fixed order
                // (genres, artists, albums, tracks, folders), each only while IsFinished is false
                // and with the limiter's CurrentOffset and CurrentLimit.
                var results = new ListLimiter<LibraryNode>(offset, limit, true);

                // GENRES
                if (!results.IsFinished)
                    results.Append(await Genre.GetGenres(Db, $"GenreName LIKE \"%{query}%\"", results.CurrentOffset, results.CurrentLimit));

                // ARTISTS
                if (!results.IsFinished)
                    results.Append(await Artist.GetArtists(Db, $"Artist LIKE \"%{query}%\"", results.CurrentOffset, results.CurrentLimit));

                // ALBUMS
                if (!results.IsFinished)
                    results.Append(await Album.GetAlbums(Db, $"Album LIKE \"%{query}%\"", results.CurrentOffset, results.CurrentLimit));

                // TRACKS
                if (!results.IsFinished)
                    results.Append(await Song.GetSongs($"SongTitle LIKE \"%{query}%\"", results.CurrentOffset, results.CurrentLimit, "DiscNumber, CAST(TrackNumber as INTEGER)"));

                // FOLDERS
                if (!results.IsFinished)
                    results.Append(await Location.GetFolders(Db, $"Folder LIKE \"%{query}%\"", results.CurrentOffset, results.CurrentLimit));

                return results.List.ToArray();
            }
            
            if (type == SearchType.Genres)
                return await Genre.GetGenres(Db, whereArguments, offset, limit);

            if (type == SearchType.Artists)
            {
                // replace author or such searches with only artist, as artistalbum basically shows 3 identical views.
                var where = whereArguments.Replace(" OR AlbumArtist", ")µ").Split('µ')[0];
                // Replacing " OR AlbumArtist" with ")µ" and keeping the text before 'µ' cuts the
                // filter right after the artist test. Example: (Artist LIKE "%x%" OR AlbumArtist
                // LIKE "%x%") AND Genre LIKE "%y%" becomes (Artist LIKE "%x%"), so any filters
                // after it are dropped. Text without that phrase passes unchanged.
                return await Artist.GetArtists(Db, where, offset, limit);
            }

            if (type == SearchType.Albums)
                return await Album.GetAlbums(Db, whereArguments, offset, limit);

            if (type == SearchType.Tracks)
                return await Song.GetSongs(whereArguments, offset, limit, "DiscNumber, CAST(TrackNumber as INTEGER)");

            // Folders ignores the field filters and matches the free query text, as the Everything
            // branch does.
            if (type == SearchType.Folders)
                return await Location.GetFolders(Db, $"Folder LIKE \"%{query}%\"", offset, limit);

            // Any SearchType without a branch above ends here.
            throw new InvalidDataException("Invalid search query.");
        }

        /// <summary>
        /// Properties are read in the JObject's own order. Each known key's value is trimmed,
        /// formatted, inserted into its template and joined with " AND ". Example: {"title":
        /// "Love", "ratingLarger": "50"} gives SongTitle LIKE "%Love%" AND Rating &gt; 50. With no
        /// known keys the result is an empty string, and a missing "query" becomes an empty escaped
        /// string.
        /// </summary>
        private string ExtractAdditionals(JObject additionalData, out string query, out SearchType type)
        {
            type = (SearchType) additionalData.GetInt("type");
            query = DbHelper.EscapeQuery(additionalData.Value<string>("query") ?? "");

            var result = "";
            foreach (var a in additionalData)
            {
                if (!_queries.ContainsKey(a.Key)) continue;
                var value = a.Value.Value<string>().Trim();
                var argument = _numericQueries.Contains(a.Key) ? FormatNumber(value) : DbHelper.EscapeQuery(value);
                result += (result == "" ? "" : " AND ") + string.Format(_queries[a.Key], argument);
            }

            return result;
        }

        private static string FormatNumber(string value)
        {
            // Parses with the invariant culture and prints the number again, so only the number's
            // own characters reach the query. For example, "2e1" becomes "20", and text that is
            // not a number throws ArgumentException.
            if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new ArgumentException("Invalid numeric search argument: " + value);
            return number.ToString(CultureInfo.InvariantCulture);
        }

        public override async Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (additionalData == null) throw new ArgumentException("No search arguments!");

            var whereArguments = ExtractAdditionals(additionalData, out var query, out var type);

            logger.Debug("Received search query: " + whereArguments);

            // Each branch uses the same where text as the matching GetItems branch, so counts
            // agree with listings.
            switch (type)
            {
                case SearchType.Tracks:
                    return await Song.GetSongCount(Db, whereArguments);

                case SearchType.Albums:
                    return await Album.GetAlbumCount(Db, whereArguments);

                case SearchType.Artists:
                    // replace author or such searches with only artist, as artistalbum basically shows 3 identical views.
                    var where = whereArguments.Replace(" OR AlbumArtist", ")µ").Split('µ')[0];
                    return await Artist.GetArtistCount(Db, where);

                case SearchType.Genres:
                    return await Genre.GetGenreCount(Db, whereArguments);

                case SearchType.Folders:
                    return await Location.GetFolderCount(Db, $"Folder LIKE \"%{query}%\"");

                case SearchType.Everything:
                    // Sums the five category counts. The query order differs from GetItems, which
                    // does not change the sum.
                    var totalCount = 0;

                    totalCount += await Genre.GetGenreCount(Db, $"GenreName LIKE \"%{query}%\"");
                    totalCount += await Location.GetFolderCount(Db, $"Folder LIKE \"%{query}%\"");
                    totalCount += await Artist.GetArtistCount(Db, $"Artist LIKE \"%{query}%\"");
                    totalCount += await Album.GetAlbumCount(Db, $"Album LIKE \"%{query}%\"");
                    totalCount += await Song.GetSongCount(Db, $"SongTitle LIKE \"%{query}%\"");

                    return totalCount;

                default:
                    // Unknown types throw ArgumentOutOfRangeException here but
                    // InvalidDataException in GetItems.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Always throws, so a search node cannot be part of a play query.
            throw new InvalidOperationException("Can't include a complete search as a part of a play query.");
        }
    }
}
