/*
 * Serves the albums of one artist and the tracks of one such album. Node IDs are composite: a bare
 * artist ID selects the album list, and "artistId;albumId" selects that album's tracks. Album
 * nodes built by Create already carry the composite form. GetItems and GetItemCount first turn the
 * artist ID into a name, and songs match when their Artist text contains that name, so albums
 * where the artist shares credit are included. Album art hashes are fetched only when the server
 * settings ask for art.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using System;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class ArtistAlbum : LibraryItemBase
    {
        public ArtistAlbum(Controller c) : base(c, DataType.ArtistAlbum) { }

        /// <summary>
        /// Reads a positional row (ID, Artist, Album, Year, Tracks) and passes the fields to
        /// Album.Create in its own order. For artist 12 and album 345 the node ID becomes "12;345".
        /// </summary>
        public static LibraryNode Create(JArray w, string artistId)
        {
            return Album.Create(w.Value<string>(3), w.Value<string>(2), w.Value<string>(1),
                w.Value<string>(4), artistId + ";" + w.Value<string>(0), DataType.ArtistAlbum);
        }

        public async override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // Splitting "12;345" gives two parts and takes the track branch, while "12" gives one
            // part and lists albums.
            string[] parts = parentId.Split(new[] { ';' });
            string artistId = parts[0];
            string artist = await GetArtistName(Db, artistId);
            if (parts.Length == 1)
            {
                // LIKE on the name finds albums where the artist appears inside a longer artist
                // field. DISTINCT keeps each album once despite the join with Songs.
                LibraryNode[] nodes = await Db.Query("SELECT DISTINCT Albums.ID, Albums.Artist, Albums.Album, Albums.Year, Albums.Tracks FROM Albums, Songs WHERE Songs.Artist LIKE \"%" + DbHelper.EscapeQuery(artist) + "%\" AND Songs.IDAlbum = Albums.ID ORDER BY Albums.Album" + DbHelper.AddExtras(offset, limit), w => Create(w, artistId));
                if (MMRS.Instance.Settings.SendArt)
                {
                    // Art lookups use the plain album ID, so the part after ';' is taken from each
                    // composite node ID.
                    await Album.FetchArtHash(nodes, nodes.Select(p => p.ID.Split(new[] { ';' })[1]));
                }

                return nodes;
            }

            string id = parts[1];
            // Tracks are filtered by both album ID and artist name, so only this artist's songs on
            // the album appear, in disc and numeric track order.
            return await Db.Query(
                string.Format("SELECT " + Song.DefaultFields + " FROM Songs WHERE IDAlbum = '{1}' AND Artist LIKE \"%{0}%\" ORDER BY DiscNumber, CAST(TrackNumber as INTEGER)" + DbHelper.AddExtras(offset, limit), DbHelper.EscapeQuery(artist), DbHelper.EscapeQuery(id)),
                Song.Create);
        }

        /// <summary>
        /// Reads the first column of the single row selected by the artist ID.
        /// </summary>
        public static Task<string> GetArtistName(MM5Database db, string artistId)
        {
            return db.FirstOrDefault("SELECT Artist FROM Artists WHERE ID = '" + DbHelper.EscapeQuery(artistId) + "' LIMIT 1", p => p.Value<string>(0));
        }

        /// <summary>
        /// Mirrors GetItems branch by branch, so the counts agree with the paged lists.
        /// </summary>
        public async override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            string[] parts = parentId.Split(new[] { ';' });
            string artistId = parts[0];
            string artist = await GetArtistName(Db, artistId);
            if (parts.Length == 1)
            {
                return await Db.Count("SELECT COUNT(DISTINCT Albums.ID) FROM Albums, Songs WHERE Songs.Artist LIKE \"%" + DbHelper.EscapeQuery(artist) +
                                      "%\" AND Songs.IDAlbum = Albums.ID");
            }

            var id = parts[1];
            return await Db.Count(string.Format("SELECT COUNT(1) FROM Songs WHERE IDAlbum = '{1}' AND Artist LIKE \"%{0}%\"", DbHelper.EscapeQuery(artist), DbHelper.EscapeQuery(id)));
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Expects the composite "artistId;albumId" form; here the artist name is looked up
            // inside the SQL by a subquery rather than by a separate call.
            string[] parts = parentId.Split(new[] { ';' });
            string artistId = parts[0];
            string albumId = parts[1];
            return Task.FromResult(
                string.Format("SELECT * FROM Songs WHERE IDAlbum = '{1}' AND Artist LIKE '%' || (SELECT Artist FROM Artists WHERE ID = '{0}') || '%' ORDER BY Album, DiscNumber, CAST(TrackNumber as INTEGER)",
                    DbHelper.EscapeQuery(artistId), DbHelper.EscapeQuery(albumId)));
        }
    }
}
