/*
 * Runs SQL against the MediaMonkey database by evaluating mmrHelper.db calls through the shared
 * connection. One group of methods (Query, FirstOrDefault) returns rows as JArrays and maps them
 * with a function supplied by the caller. A second group (QuerySelect, QueryRaw,
 * FirstOrDefaultRaw, QuerySelectArray) returns rows as objects keyed by the given field names.
 * Those objects are either deserialized straight to T or mapped by an extraction function.
 * QuerySelect builds the SELECT text from its parts after CheckQueryParts rejects clauses that
 * already begin with their keyword.
 */
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public class MM5Database
    {
        MediaMonkeyChromeConnection _conn;

        public MM5Database(MediaMonkeyChromeConnection conn)
        {
            _conn = conn;
        }

        public Task<JArray> Query(string sql)
        {
            return _conn.GetJArray("mmrHelper.db.queryAsync(" + Js.ToJs(sql) + ");");
        }

        public async Task<T[]> Query<T>(string sql, Func<JArray, T> rowToObjectFunc)
        {
            // Each row is cast to JArray before mapping, so a row that is not an array throws
            // InvalidCastException.
            return (await Query(sql)).Select(p => rowToObjectFunc((JArray)p)).ToArray();
        }

        public async Task<T> FirstOrDefault<T>(string sql, Func<JArray, T> rowToObjectFunc)
        {
            var res = await _conn.GetJArray("mmrHelper.db.firstAsync(" + Js.ToJs(sql) + ");");
            // A null or empty result returns default(T) without calling the mapper. Otherwise the
            // single returned row is passed to the mapper.
            if (res == null || res.Count < 1) return default(T);
            return rowToObjectFunc(res);
        }



        public Task<T[]> QuerySelect<T>(string table, string[] fields, string where = "", string orderby = "", int offset = 0, int limit = 0, Func<JObject, T> extractionFunc = null)
        {
            CheckQueryParts(where, orderby);
            // Table and field names are inserted verbatim. Example: table Songs with fields {ID,
            // Title} gives "SELECT ID,Title FROM Songs", followed by whatever DbHelper.AddExtras
            // appends for where, orderby, offset and limit.
            var query = $"SELECT {string.Join(",", fields)} FROM {table}" + DbHelper.AddExtras(where, orderby, offset, limit);
            return QueryRaw<T>(query, fields, extractionFunc);
        }

        public async Task<T[]> QueryRaw<T>(string sql, string[] fields, Func<JObject, T> extractionFunc = null)
        {
            var query = "mmrHelper.db.queryObjectsAsync(" + Js.ToJs(sql) + ", " + Js.ToJs(fields, true) + ");";
            // With an extraction function, rows come back as JObjects and are mapped one by one.
            // Without one, they are deserialized directly into T[]. Both paths use the long
            // timeout.
            if (extractionFunc != null)
            {
                return (await _conn.Get<JObject[]>(query, MediaMonkeyChromeConnection.LongTimeout)).Select(extractionFunc).ToArray();
            }
            else
            {
                return await _conn.Get<T[]>(query, MediaMonkeyChromeConnection.LongTimeout);
            }
        }

        /// <summary>
        /// Unlike QueryRaw, this uses the default timeout.
        /// </summary>
        public async Task<T> FirstOrDefaultRaw<T>(string sql, string[] fields, Func<JObject, T> extractionFunc = null)
        {
            var query = "mmrHelper.db.firstObjectAsync(" + Js.ToJs(sql) + ", " + Js.ToJs(fields, true) + ");";
            if (extractionFunc != null)
            {
                var res = await _conn.Get<JObject>(query);
                return extractionFunc(res);
            }
            else
            {
                return await _conn.Get<T>(query);
            }
        }

        /// <summary>
        /// The check is case-insensitive and ignores leading whitespace, so " Where id=1" throws.
        /// Both arguments must be non-null.
        /// </summary>
        public static void CheckQueryParts(string where, string orderby)
        {
            // Make sure we don't accidentally have the keywords at the beginnings
            if (where.ToLower().Trim().StartsWith("where"))
                throw new ArgumentException("WHERE clause must be specified without 'WHERE' keyword.");
            if (orderby.ToLower().Trim().StartsWith("order by"))
                throw new ArgumentException("ORDER BY clause must be specified without 'ORDER BY' keyword.");
        }

        public Task<T[]> QuerySelectArray<T>(string table, string[] fields, string returnField, string where = "", string orderby = "", int offset = 0, int limit = 0)
        {
            // Each row object is reduced to the value of its returnField, which gives a flat array
            // of T.
            return QuerySelect<T>(table, fields, where, orderby, offset, limit, json => json.Value<T>(returnField));
        }

        internal async Task<int> Count(string sql)
        {
            return await _conn.Get<int>("mmrHelper.db.countAsync(" + Js.ToJs(sql) + ");");
        }

        public async Task<JObject> GetTrackById(int id)
        {
            return await _conn.Get<JObject>("mmrHelper.library.getFullTrackDetailsAsync(" + id.ToString() + ");");
        }
    }
}
