// Stand-in for the launcher's portal server (https://playhub.example/api/), which can't be had
// here: it serves the launcher's API under /api/ from the data files beside it (data/users.json,
// data/games.json and a folder of files a game in games/), keeping passwords and statuses for the
// run only. Not the real server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PlayHub
{
    public static class PlayHubServer
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// Builds the server from its data files; the tests start it with --urls on a free port.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
            var passwords = new ConcurrentDictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dataFolder, "users.json"))));
            string gamesJson = File.ReadAllText(Path.Combine(dataFolder, "games.json"));
            var statuses = new ConcurrentDictionary<string, (string Status, string Game)>();
            var manifests = new Dictionary<string, object>();
            var chunks = new Dictionary<(string Game, string File), byte[]>();

            // Each file of a game's folder is packed into a chunk ZIP of its own.
            foreach (JsonNode game in JsonNode.Parse(gamesJson).AsArray())
            {
                string id = (string)game["id"];
                var chunkList = new List<object>();
                var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "games", id)).OrderBy(f => f).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    string chunkName = $"{id}_{i + 1}.zip";
                    var zipStream = new MemoryStream();
                    using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                        archive.CreateEntryFromFile(files[i], Path.GetFileName(files[i]));
                    byte[] bytes = chunks[(id, chunkName)] = zipStream.ToArray();
                    chunkList.Add(new { file = chunkName, size = bytes.LongLength, hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() });
                }
                manifests[id] = new { version = (string)game["version"], executable = (string)game["executable"], chunks = chunkList };
            }

            app.MapPost("/api/login.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string username = form["username"];
                return passwords.TryGetValue(username ?? "", out var password) && password == form["password"]
                    ? Results.Json(new { status = "success", username, message = "Accesso effettuato." })
                    : Results.Json(new { status = "error", message = "Username o password non validi." });
            });

            app.MapPost("/api/change_password.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string username = form["username"];
                return passwords.TryGetValue(username ?? "", out var password) && password == form["current_password"]
                    && passwords.TryUpdate(username, form["new_password"], password)
                    ? Results.Json(new { status = "success", message = "Password aggiornata." })
                    : Results.Json(new { status = "error", message = "La password attuale non è corretta." });
            });

            app.MapPost("/api/support_token.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return passwords.ContainsKey(form["username"].ToString())
                    ? Results.Json(new { status = "success", token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() })
                    : Results.Json(new { status = "error", message = "Utente sconosciuto." });
            });

            app.MapPost("/api/status.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                statuses[form["username"].ToString()] = (form["status"].ToString(), form["game"].ToString());
                return Results.Json(new { status = "success" });
            });

            app.MapGet("/api/online.php", (string game) => Results.Json(new
            {
                count = statuses.Values.Count(s => s.Status != "offline" && (game == null || (s.Status == "ingame" && s.Game == game)))
            }));

            app.MapGet("/api/games.php", () => Results.Text(gamesJson, "application/json"));

            app.MapGet("/api/manifest.php", (string game) =>
                game != null && manifests.TryGetValue(game, out var manifest) ? Results.Json(manifest) : Results.NotFound());

            app.MapGet("/api/download.php", (string game, string file, string user) =>
            {
                if (!passwords.ContainsKey(user ?? ""))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                return chunks.TryGetValue((game, file), out var bytes) ? Results.Bytes(bytes, "application/zip") : Results.NotFound();
            });

            return app;
        }
    }
}
