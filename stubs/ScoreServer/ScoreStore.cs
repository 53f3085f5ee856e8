// Stand-in for the game web site's score service, which can't be had here: the plays and
// scores it keeps, in memory.
using System.Globalization;
using System.Xml.Linq;

namespace ScoreServer
{
    /// <summary>
    /// One recorded game play; the user name is empty for a guest.
    /// </summary>
    public record GamePlay(string Username, string GamePageID, string InstanceID);

    /// <summary>
    /// Plays and each user's best score per level. Every member locks: requests come from other threads.
    /// </summary>
    public class ScoreStore
    {
        public const int LevelCount = 16;

        private record Entry(string User, int Level, int Score, DateTime Date);

        private readonly object _lock = new object();
        private readonly List<GamePlay> _plays = new List<GamePlay>();
        private readonly Dictionary<(string User, int Level), Entry> _best = new Dictionary<(string User, int Level), Entry>();

        public List<GamePlay> Plays
        {
            get { lock (_lock) { return new List<GamePlay>(_plays); } }
        }

        internal void RecordPlay(GamePlay play)
        {
            lock (_lock)
            {
                _plays.Add(play);
            }
        }

        /// <summary>
        /// Keeps the score as the user's best of the level when the key is the one the client
        /// computes from score and user name, and it beats what the user had there.
        /// </summary>
        internal void Register(string user, int score, int key, int level)
        {
            int expected = unchecked((score * (user.Length * 5)) >> 3);

            if (key != expected || user.Length == 0 || score <= 0 || level < 1 || level > LevelCount)
            {
                return;
            }

            lock (_lock)
            {
                if (!_best.TryGetValue((user, level), out Entry old) || score > old.Score)
                {
                    _best[(user, level)] = new Entry(user, level, score, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Each user's bests added up over all levels, best first; level is -1.
        /// </summary>
        internal string TotalsXml()
        {
            lock (_lock)
            {
                return ToXml(_best.Values
                    .GroupBy(e => e.User)
                    .Select(g => new Entry(g.Key, -1, g.Sum(e => e.Score), g.Max(e => e.Date)))
                    .OrderByDescending(e => e.Score)
                    .ThenBy(e => e.User, StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// The best score of each level 1 to 16 (the first one reached wins a tie).
        /// </summary>
        internal string LevelBestXml()
        {
            lock (_lock)
            {
                return ToXml(Enumerable.Range(1, LevelCount).Select(level => _best.Values
                    .Where(e => e.Level == level)
                    .OrderByDescending(e => e.Score)
                    .ThenBy(e => e.Date)
                    .FirstOrDefault() ?? None(level)));
            }
        }

        /// <summary>
        /// The user's best of each level 1 to 16.
        /// </summary>
        internal string UserBestXml(string user)
        {
            lock (_lock)
            {
                return ToXml(Enumerable.Range(1, LevelCount)
                    .Select(level => _best.TryGetValue((user, level), out Entry e) ? e : None(level)));
            }
        }

        private static Entry None(int level)
        {
            return new Entry(string.Empty, level, 0, DateTime.MinValue);
        }

        private static string ToXml(IEnumerable<Entry> entries)
        {
            return new XElement("scores", entries.Select(e => new XElement("s",
                new XAttribute("user", e.User),
                new XAttribute("date", e.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("score", e.Score),
                new XAttribute("level", e.Level)))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
