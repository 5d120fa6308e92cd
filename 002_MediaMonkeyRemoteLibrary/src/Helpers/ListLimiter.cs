using System.Collections.Generic;
using System.Linq;

namespace MMRemote5_Library.Helpers
{
    /// <summary>
    /// Pages several lists, asked one after another, as if they were one list laid end to end.
    /// A list's size is unknown until it is read, so each is asked from its start for as many
    /// items as the page still needs, and the part before the page is skipped here.
    /// </summary>
    public class ListLimiter<T>
    {
        private int _skip;
        private readonly int _limit;

        public List<T> List { get; } = new List<T>();

        /// <param name="unlimitedBelowOne">When set, a limit below 1 means no limit, as in DbHelper.AddLimit.</param>
        public ListLimiter(int offset, int limit, bool unlimitedBelowOne)
        {
            _skip = System.Math.Max(offset, 0);
            _limit = limit < 1 && unlimitedBelowOne ? int.MaxValue : System.Math.Max(limit, 0);
        }

        public bool IsFinished => List.Count >= _limit;

        /// <summary>
        /// Where the next list is asked from: its start, the only point whose place in the whole
        /// is known.
        /// </summary>
        public int CurrentOffset => 0;

        /// <summary>
        /// How many items the next list is asked for; 0 means all of them.
        /// </summary>
        public int CurrentLimit => _limit == int.MaxValue ? 0 : _skip + _limit - List.Count;

        public void Append(IEnumerable<T> items)
        {
            var all = items.ToList();
            var skipped = System.Math.Min(_skip, all.Count);
            _skip -= skipped;
            List.AddRange(all.Skip(skipped).Take(_limit - List.Count));
        }
    }
}
