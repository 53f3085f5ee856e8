// Stand-in for the game web site's score service, which can't be had here: the five
// game-actions posts the game makes, answered from memory on 127.0.0.1.
using System.Net;

namespace ScoreServer
{
    /// <summary>
    /// Serves the five game-action posts on the loopback address from one shared ScoreStore. The
    /// play and highscore posts read form fields. A highscore whose score, key or level is not a
    /// number is dropped without error. The highscore post and the totals fetch both answer with
    /// the totals XML.
    /// </summary>
    public class ScoreService
    {
        /// <summary>
        /// dotnet run --project stubs/ScoreServer -- --port 5080
        /// </summary>
        public static void Main(string[] args)
        {
            int port = 5080;
            int index = Array.IndexOf(args, "--port");

            if (index >= 0 && index + 1 < args.Length)
            {
                port = int.Parse(args[index + 1]);
            }

            WebApplication app = Start(port);
            Console.WriteLine("ScoreServer listening on http://127.0.0.1:" + port + "/");
            app.WaitForShutdown();
        }

        /// <summary>
        /// Builds and starts the service on 127.0.0.1:port; its ScoreStore is a singleton service.
        /// </summary>
        public static WebApplication Start(int port)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            builder.Services.AddSingleton(new ScoreStore());

            WebApplication app = builder.Build();
            ScoreStore store = app.Services.GetRequiredService<ScoreStore>();

            app.MapPost("/game-actions/RegisterGamePlay", async (HttpRequest request) =>
            {
                IFormCollection form = await ReadForm(request);
                store.RecordPlay(new GamePlay(form["username"].ToString(), form["gamePageID"].ToString(), form["instanceID"].ToString()));
                return Xml("<ok/>");
            });

            // The client reads this answer as the total list.
            app.MapPost("/game-actions/RegisterHighscore", async (HttpRequest request) =>
            {
                IFormCollection form = await ReadForm(request);

                if (int.TryParse(form["score"], out int score) && int.TryParse(form["key"], out int key) && int.TryParse(form["level"], out int level))
                {
                    store.Register(form["username"].ToString(), score, key, level);
                }

                return Xml(store.TotalsXml());
            });

            app.MapPost("/game-actions/FetchSandmaniaTotalScores", () => Xml(store.TotalsXml()));
            app.MapPost("/game-actions/FetchSandmaniaBestLevelScores", () => Xml(store.LevelBestXml()));

            app.MapPost("/game-actions/FetchSandmaniaBestUserScores", async (HttpRequest request) =>
            {
                IFormCollection form = await ReadForm(request);
                return Xml(store.UserBestXml(form["username"].ToString()));
            });

            app.Start();
            return app;
        }

        private static async Task<IFormCollection> ReadForm(HttpRequest request)
        {
            return request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        }

        private static IResult Xml(string xml)
        {
            return Results.Content(xml, "text/xml; charset=utf-8");
        }
    }
}
