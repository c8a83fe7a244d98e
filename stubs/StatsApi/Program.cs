// Stand-in for the stats web service that the plugin's ApiUrl names, which can't be reached from
// here. It keeps each player's totals across all servers in memory from the uploads it is sent,
// and answers player lookups from them.
using System.Text.Json.Nodes;

// Uploads matching the ApiKey setting add each delta's numeric fields to its player's totals and
// credit each listed player the upload's interval as playtime; lookups, keyed by the player query
// value, rank as one plus the count of strictly higher totals.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var totals = new Dictionary<string, JsonObject>();

JsonObject Totals(string steamId) =>
    totals.TryGetValue(steamId, out var t) ? t : totals[steamId] = new JsonObject();
long Count(JsonObject? t, string key) => t?[key]?.GetValue<long>() ?? 0;

app.MapPost("/api/server/{serverIp}", (string serverIp, HttpRequest request, JsonObject body) =>
{
    if (request.Headers["x-api-key"] != app.Configuration["ApiKey"]) return Results.Unauthorized();
    var players = body["players"]?.AsArray() ?? [];
    var deltas = body["deltas"]?.AsArray() ?? [];
    lock (totals)
    {
        foreach (var delta in deltas.OfType<JsonObject>())
        {
            var t = Totals((string)delta["steamId"]!);
            foreach (var (key, value) in delta)
            {
                if (key == "name") t["name"] = (string?)value;
                else if (value is JsonValue v && v.TryGetValue<long>(out var n)) t[key] = Count(t, key) + n;
            }
        }
        foreach (var player in players.OfType<JsonObject>())
        {
            var t = Totals((string)player["steamId"]!);
            t["playtimeSec"] = Count(t, "playtimeSec") + (long)body["interval"]!;
        }
    }
    Console.WriteLine($"upload: server {serverIp}, map {body["map"]}, mod {body["mod"]}, players {players.ToJsonString()}, deltas {deltas.ToJsonString()}");
    return Results.Ok();
});

app.MapGet("/api/server/{serverIp}", (string player) =>
{
    lock (totals)
    {
        var t = totals.GetValueOrDefault(player);
        int Rank(string key) => 1 + totals.Values.Count(o => Count(o, key) > Count(t, key));
        return Results.Json(new
        {
            found = t != null,
            kills = Count(t, "kills"),
            deaths = Count(t, "deaths"),
            headshots = Count(t, "headshots"),
            rebelKills = Count(t, "rebelKills"),
            rebelWins = Count(t, "rebelWins"),
            wardenRounds = Count(t, "wardenRounds"),
            lrWins = Count(t, "lrWins"),
            playtimeSec = Count(t, "playtimeSec"),
            ranks = t == null ? null : new { rebel = Rank("rebelKills"), kills = Rank("kills"), playtime = Rank("playtimeSec") },
            profileUrl = "serverstats.example/oyuncu/" + player,
        });
    }
});

app.Run();
