/*
 * Builds SQL text fragments by concatenation. EscapeQuery doubles single quotes and puts "@"
 * before "@", "%" and "_". "@" is replaced first so the prefixes added later are not doubled:
 * "a_b" becomes "a@_b", not "a@@_b".
 */
using System;

namespace MediaMonkey_Remote_Library.Helpers
{
    public class DbHelper
    {
        public static string EscapeQuery(string q)
        {
            // Null, empty and whitespace-only input all become an empty string.
            if (string.IsNullOrWhiteSpace(q)) return string.Empty;
            return q.Replace("'", "''").Replace("@", "@@").Replace("%", "@%").Replace("_", "@_");
        }

        public static string AddWhere(string where)
        {
            // The check ignores case and leading spaces. An empty clause adds nothing.
            if(where.Trim().ToLower().StartsWith("where"))
            {
                throw new Exception("The given WHERE clause should start AFTER the keyword (not include 'WHERE').");
            }
            return string.IsNullOrEmpty(where) ? "" : " WHERE " + where;
        }

        public static string AddOffset(int offset)
        {
            // Values below 1 add nothing, so 0 means no OFFSET; the same rule applies to LIMIT.
            return offset < 1 ? "" : " OFFSET " + offset;
        }

        public static string AddLimit(int limit)
        {
            return limit < 1 ? "" : " LIMIT " + limit;
        }

        public static string AddOrderBy(string orderby)
        {
            return string.IsNullOrEmpty(orderby) ? "" : " ORDER BY " + orderby;
        }

        public static string AddExtras(string where, string orderby, int offset, int limit)
        {
            // The order is WHERE, ORDER BY, LIMIT, OFFSET. For example, ("a=1", "b", 10, 5) gives
            // " WHERE a=1 ORDER BY b LIMIT 5 OFFSET 10".
            return AddWhere(where) + AddOrderBy(orderby) + AddLimit(limit) + AddOffset(offset);
        }
        public static string AddExtras(int offset, int limit)
        {
            return AddLimit(limit) + AddOffset(offset);
        }
    }
}
