// Tests of the stand-in for the game site's score service, through real form posts on loopback.
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ScoreServer;
using Xunit;

namespace Sand.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so the constructor starts a
    /// separate service for each test and Dispose stops it afterwards. Each test also uses its own
    /// user-name prefix.
    /// </summary>
    public class ScoreServiceTests : IDisposable
    {
        private readonly WebApplication _app;
        private readonly HttpClient _client;

        // Each test gets its own service on its own free port.
        public ScoreServiceTests()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped
            // straight away so that the service can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _app = ScoreService.Start(port);
            // The trailing slash matters: relative action names such as "RegisterHighscore" then
            // resolve under /game-actions/. Without it, the last path segment would be replaced
            // instead.
            _client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/game-actions/") };
        }

        public void Dispose()
        {
            _client.Dispose();
            // The app is stopped before it is disposed. Both calls block, because xUnit calls this
            // Dispose synchronously.
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The pairs alternate between field name and value, so an odd count throws at pairs[i +
        /// 1]. Any non-success status throws before the body is read, which fails the calling test
        /// at the post.
        /// </summary>
        private async Task<string> Post(string action, params string[] pairs)
        {
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                fields.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }

            HttpResponseMessage response = await _client.PostAsync(action, new FormUrlEncodedContent(fields));
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        // Posts a score as SaveHighscore does, with the key the client computes unless one is given.
        private Task<string> Register(string user, int score, int level, int? key = null)
        {
            // The right key is worked out in int arithmetic, and shifting right by 3 divides by 8
            // rounding down. Example: "key_ann" has 7 letters, so 1234 * 35 = 43190 and 43190 >> 3
            // = 5398.
            int rightKey = (score * (user.Length * 5)) >> 3;
            return Post("RegisterHighscore", "username", user, "gamePageID", "GAME_PAGE_ID",
                "score", score.ToString(), "key", (key ?? rightKey).ToString(), "level", level.ToString());
        }

        // Reads the answer as EndGetHighscores does: user, score and level of each <s>.
        private static List<(string User, int Score, int Level)> Read(string xml)
        {
            // Only direct children named "s" are read. A missing user, score or level attribute
            // casts to null, and int.Parse then throws.
            return XElement.Parse(xml).Elements("s").Select(s =>
            {
                // The date is parsed and then dropped, so an entry whose date is missing or
                // unparseable makes the read throw.
                DateTime.Parse((string)s.Attribute("date"));
                return ((string)s.Attribute("user"), int.Parse((string)s.Attribute("score")), int.Parse((string)s.Attribute("level")));
            }).ToList();
        }

        [Fact]
        public async Task TotalsAddEachUsersBestPerLevelBestFirst()
        {
            await Register("tot_ann", 300, 1);
            await Register("tot_ann", 100, 1);
            await Register("tot_ann", 50, 2);
            await Register("tot_bob", 400, 1);

            // Level -1 asks for the totals list, and each entry in it reports level -1.
            string totals = await Post("FetchSandmaniaTotalScores", "gamePageID", "GAME_PAGE_ID", "level", "-1");

            // Ann's best on level 1 is 300 (the later 100 does not count), plus 50 on level 2,
            // giving 350. Bob's 400 is higher, so Bob comes first.
            Assert.Equal(new[] { ("tot_bob", 400, -1), ("tot_ann", 350, -1) }, Read(totals));
        }

        [Fact]
        public async Task LevelListsHoldLevels1To16InOrder()
        {
            await Register("lvl_ann", 500, 3);
            await Register("lvl_bob", 700, 3);
            await Register("lvl_ann", 20, 16);

            var levelBest = Read(await Post("FetchSandmaniaBestLevelScores", "gamePageID", "GAME_PAGE_ID", "level", "-1"));
            var userBest = Read(await Post("FetchSandmaniaBestUserScores", "gamePageID", "GAME_PAGE_ID", "username", "lvl_ann"));

            Assert.Equal(Enumerable.Range(1, 16), levelBest.Select(s => s.Level));
            Assert.Equal(Enumerable.Range(1, 16), userBest.Select(s => s.Level));
            Assert.Equal(("lvl_bob", 700, 3), levelBest[2]);
            Assert.Equal(("lvl_ann", 20, 16), levelBest[15]);
            Assert.Equal(("lvl_ann", 500, 3), userBest[2]);
            Assert.Equal(("lvl_ann", 20, 16), userBest[15]);
            Assert.All(levelBest.Where(s => s.Level != 3 && s.Level != 16), s => Assert.Equal(("", 0), (s.User, s.Score)));
            Assert.Equal(14, userBest.Count(s => s.Score == 0));
        }

        [Fact]
        public async Task OnlyARightKeyStoresAndRegisterAnswersTheTotalList()
        {
            // Key 1 differs from the computed 5398, so nothing is stored and the list that comes
            // back is empty.
            string wrong = await Register("key_ann", 1234, 2, key: 1);
            Assert.Empty(Read(wrong));

            string right = await Register("key_ann", 1234, 2);
            // The answer to a successful register is the totals list, which is why it shows level
            // -1 rather than level 2.
            Assert.Equal(new[] { ("key_ann", 1234, -1) }, Read(right));
        }

        [Fact]
        public async Task GamePlaysAreRecordedForGuestsToo()
        {
            await Post("RegisterGamePlay", "username", "play_ann", "gamePageID", "GAME_PAGE_ID", "instanceID", "7");
            await Post("RegisterGamePlay", "username", "", "gamePageID", "GAME_PAGE_ID", "instanceID", "8");

            ScoreStore store = _app.Services.GetRequiredService<ScoreStore>();
            // The guest play, with an empty user name, is kept too. The plays are compared element
            // by element in the order they were posted.
            Assert.Equal(new[] { new GamePlay("play_ann", "GAME_PAGE_ID", "7"), new GamePlay("", "GAME_PAGE_ID", "8") }, store.Plays);
        }
    }
}
