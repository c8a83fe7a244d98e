using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace ZENRETIX.Tests;

/// <summary>
/// Drives the plugin as the server does. The stand-in server's state is static, so all tests stay
/// in this one class, which xunit runs one test at a time. The plugin's HTTP calls reach a
/// listener of the tests' own, which records them and answers what the test sets.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The first chat line of every lookup. The leading space is what remains after the stub's
    /// PrintToChat drops the colour code in front of it.
    /// </summary>
    private const string Loading = " [ZENRETIX] Istatistikler yukleniyor...";
    private readonly HttpListener _listener = new();
    private readonly BlockingCollection<(string Url, string? Key, string Body)> _requests = new();
    /// <summary>
    /// One status is used per request, so enqueueing 500 makes only the next call fail.
    /// </summary>
    private readonly ConcurrentQueue<int> _statuses = new();
    private readonly FakeLogger _logger = new();
    private readonly string _apiUrl;
    /// <summary>
    /// Read on the listener thread, so a test sets it before saying the command that triggers the
    /// request.
    /// </summary>
    private string _answer = "{}";

    public PluginTests()
    {
        // Binding port 0 lets the system pick a free port. That listener is stopped at once so
        // HttpListener can take the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _apiUrl = $"http://127.0.0.1:{port}/api/server/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // After Dispose closes the listener, the pending GetContextAsync fails and this discarded
        // task ends.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // The request is recorded before the response is written. Tests that need the
                // reply therefore wait on the player's chat, not on _requests.
                _requests.Add((context.Request.RawUrl!, context.Request.Headers["x-api-key"], body));
                context.Response.StatusCode = _statuses.TryDequeue(out var status) ? status : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(_answer));
                context.Response.Close();
            }
        });
        Server.Reset();
    }

    public void Dispose()
    {
        _listener.Close();
        Server.Reset();
    }

    /// <summary>UpdateInterval 1 is clamped to 15 s, the period Upload lets pass.</summary>
    private void Load(Action<ZENRETIXConfig>? set = null)
    {
        // Both ApiKey and ServerIp are set because the first test shows the plugin registers
        // nothing without them. The colon in ServerIp reaches the URL escaped as %3A.
        var config = new ZENRETIXConfig { ApiUrl = _apiUrl, ApiKey = "key", ServerIp = "127.0.0.1:27015", ServerName = "Test", UpdateInterval = 1 };
        // The override runs after the defaults and before OnConfigParsed, so a test can change any
        // field.
        set?.Invoke(config);
        var plugin = new ZENRETIX { Logger = _logger };
        plugin.OnConfigParsed(config);
        plugin.Load(false);
    }

    private static CCSPlayerController Join(ulong steamId, CsTeam team)
    {
        // Names are "P" plus the id, e.g. "P1", which the upload test checks.
        var player = new CCSPlayerController { SteamID = steamId, PlayerName = "P" + steamId, Team = team };
        Server.Players.Add(player);
        Server.FireEvent(new EventPlayerActivate { Userid = player });
        return player;
    }

    private static void RoundStart()
    {
        Server.Players.ForEach(p => p.PawnIsAlive = true);
        Server.FireEvent(new EventRoundStart());
    }

    private static void Kill(CCSPlayerController? attacker, CCSPlayerController victim, CCSPlayerController? assister = null)
    {
        victim.PawnIsAlive = false;
        // Every kill here is a headshot, which is why the expected headshots always equal kills.
        Server.FireEvent(new EventPlayerDeath { Userid = victim, Attacker = attacker, Assister = assister, Headshot = true });
    }

    private static void RoundEnd(CsTeam winner) => Server.FireEvent(new EventRoundEnd { Winner = (int)winner });

    private (string Url, string? Key, JsonNode Body) Upload()
    {
        // Waits up to 5 s for the post to reach the listener; the test fails if none arrives.
        Server.RunFor(15);
        Assert.True(_requests.TryTake(out var request, 5000));
        return (request.Url, request.Key, JsonNode.Parse(request.Body)!);
    }

    /// <summary>A player's non-zero counts in an upload, e.g. "kills=1,deaths=2".</summary>
    private static string Counts(JsonNode body, ulong steamId) =>
        string.Join(",", body["deltas"]!.AsArray().Where(d => (string?)d!["steamId"] == steamId.ToString())
            .SelectMany(d => d!.AsObject())
            .Where(kv => kv.Value is JsonValue v && v.TryGetValue<int>(out var n) && n != 0)
            .Select(kv => $"{kv.Key}={kv.Value}"));

    /// <summary>
    /// Zero-length RunFor calls let the server process work between checks without moving game
    /// time. The final Assert fails the test if the 5 s limit ran out first.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(5))
        {
            Server.RunFor(0);
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private List<string> Lookup(CCSPlayerController player, string text, string answer)
    {
        _answer = answer;
        Server.Say(player, text);
        // Three lines: the loading line, the stats line and the profile line.
        Until(() => player.Chat.Count == 3);
        Assert.True(_requests.TryTake(out var request));
        Assert.Equal("/api/server/127.0.0.1%3A27015?player=" + player.SteamID, request.Url);
        return player.Chat;
    }

    [Fact]
    public void Load_RegistersOnlyWithApiKeyAndServerIp()
    {
        // With an empty ApiKey, neither chat nor uploads happen, even after 300 s of game time.
        Load(c => c.ApiKey = "");
        var player = Join(1, CsTeam.Terrorist);
        Server.Say(player, "!rank");
        Server.RunFor(300);
        Assert.Empty(player.Chat);
        Assert.Empty(_requests);

        // Reset so the second plugin starts from an empty server.
        Server.Reset();
        Load();
        player = Join(1, CsTeam.Terrorist);
        Server.Say(player, "!rank");
        // Only the loading line is expected, because no time is given here for the reply to
        // arrive.
        Assert.Equal([Loading], player.Chat);
    }

    [Fact]
    public void Upload_SendsRoundCountsOnce()
    {
        Load();
        Server.MapName = "de_dust2";
        var (killer, assister, victim) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.Terrorist), Join(3, CsTeam.CounterTerrorist));
        RoundStart();
        Kill(killer, victim, assister);
        Server.FireEvent(new EventRoundMvp { Userid = killer });

        var (url, key, body) = Upload();
        Assert.Equal("/api/server/127.0.0.1%3A27015", url);
        Assert.Equal("key", key);
        Assert.Equal(["P1", "P2", "P3"], body["players"]!.AsArray().Select(p => (string)p!["name"]!));
        Assert.Equal("kills=1,headshots=1,mvp=1,roundsPlayed=1", Counts(body, 1));
        Assert.Equal("assists=1,roundsPlayed=1", Counts(body, 2));
        Assert.Equal("deaths=1,roundsPlayed=1", Counts(body, 3));
        // Skip(2) leaves out the first two properties, players and deltas, which are checked
        // above. The rest must match exactly and in order. "mod" is empty on a non-JailBreak map,
        // and interval 15 is the clamped UpdateInterval 1.
        Assert.Equal("""{"map":"de_dust2","mod":"","serverName":"Test","interval":15}""",
            new JsonObject(body.AsObject().Skip(2).Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))).ToJsonString());

        // The second upload carries no deltas, so the round's counts were sent only once.
        Assert.Empty(Upload().Body["deltas"]!.AsArray());
    }

    [Fact]
    public void Upload_FailedPutsCountsBackForTheNext()
    {
        Load();
        var (killer, victim) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.CounterTerrorist));
        Kill(killer, victim);
        // The first upload gets a 500. Until waits for the logged error, which shows the failure
        // was handled before the next kill is counted.
        _statuses.Enqueue(500);
        Upload();
        Until(() => _logger.Collector.GetSnapshot().Any(r => r.Message.StartsWith("[ZENRETIX] API hatasi InternalServerError")));

        Kill(killer, victim);
        var body = Upload().Body;
        // The failed upload's kill and the new one arrive together: 1 + 1 = 2.
        Assert.Equal("kills=2,headshots=2", Counts(body, 1));
        Assert.Equal("deaths=2", Counts(body, 2));
    }

    [Fact]
    public void JailBreak_CountsRebelsWardenAndLastRequest()
    {
        Load();
        Server.MapName = "jb_test";
        var (rebel, prisoner, warden) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.Terrorist), Join(3, CsTeam.CounterTerrorist));
        RoundStart();
        // The warden's kill leaves the rebel as the only living T, and the expected lrWins ties
        // the T win that follows to that last request.
        Kill(warden, prisoner);
        Kill(rebel, warden);
        RoundEnd(CsTeam.Terrorist);
        RoundStart();
        // The command is upper case with a trailing space, and the expected wardenRounds=1 shows
        // it still counts for this CT-won round.
        Server.Say(warden, "!W ");
        RoundEnd(CsTeam.CounterTerrorist);

        var body = Upload().Body;
        Assert.Equal("JailBreak", (string?)body["mod"]);
        Assert.Equal("kills=1,headshots=1,roundsPlayed=2,rebelKills=1,rebelWins=1,lrWins=1", Counts(body, 1));
        Assert.Equal("kills=1,deaths=1,headshots=1,roundsPlayed=2,ctKills=1,wardenRounds=1", Counts(body, 3));
    }

    [Fact]
    public void Isyan_PrintsRebelLineAndProfile()
    {
        Load();
        var player = Join(7, CsTeam.Terrorist);
        // The answer's rebelKills 4, ranks.rebel 9, rebelWins 3, lrWins 1 and wardenRounds 2 fill
        // the rebel line in that order. The profile link comes from the plugin itself, since the
        // answer has none.
        Assert.Equal([Loading, " [ZENRETIX Isyan] Isyan Kill: 4 #9 | Zafer: 3 | LR: 1 | Komutcu: 2", " [ZENRETIX] Profil: serverstats.example/oyuncu/7"],
            Lookup(player, "!isyan", """{"found":true,"rebelKills":4,"rebelWins":3,"wardenRounds":2,"lrWins":1,"ranks":{"rebel":9}}"""));
    }

    [Fact]
    public void Rank_PrintsGeneralLineAndProfile()
    {
        Load();
        var player = Join(7, CsTeam.Terrorist);
        // K/D is 7 / 2 = 3.50, HS is 5 / 7 = 71.4 %, shown as %71, and 5000 s is 1 h 23 min 20 s,
        // shown as 1sa 23dk.
        Assert.Equal([Loading, " [ZENRETIX] Kill: 7 (K/D 3.50, %71 HS) | Isyan: 4 | Sure: 1sa 23dk", " [ZENRETIX] Profil: serverstats.example/oyuncu/7"],
            Lookup(player, "/rank", """{"found":true,"kills":7,"deaths":2,"headshots":5,"rebelKills":4,"playtimeSec":5000}"""));
    }

    [Fact]
    public void Cooldown_SecondLookupWaitsAndAsksNothing()
    {
        Load();
        var player = Join(7, CsTeam.Terrorist);
        // The second command falls inside the cooldown. It prints the wait line at once, right
        // after the loading line, and sends no request. The later two lines come from the first
        // lookup.
        Server.Say(player, "!zenretix");
        Server.Say(player, "!rank");
        Until(() => player.Chat.Count == 4);
        Assert.Equal(" [ZENRETIX] Lutfen 15 saniye bekleyin.", player.Chat[1]);
        Assert.Single(_requests);
    }

    [Fact]
    public void Disconnect_WardenWhoLeftGetsNoWardenRound()
    {
        Load();
        Server.MapName = "jb_test";
        var warden = Join(3, CsTeam.CounterTerrorist);
        RoundStart();
        Server.Say(warden, "!kom");
        // The disconnect fires while the warden is still listed, then the player is removed, as
        // the example host does.
        Server.FireEvent(new EventPlayerDisconnect { Userid = warden });
        Server.Players.Remove(warden);
        RoundEnd(CsTeam.CounterTerrorist);
        Assert.Equal("roundsPlayed=1", Counts(Upload().Body, 3));
    }

    [Fact]
    public void Counting_SuicideSelfAssistSpectatorAndBotCountNothing()
    {
        Load();
        var (a, b) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.CounterTerrorist));
        Join(3, CsTeam.Spectator);
        Join(4, CsTeam.Terrorist).IsBot = true;
        RoundStart();
        // A suicide counts only a death. A killer named as their own assister gets the kill but no
        // assist. The spectator and the bot get no counts at all.
        Kill(a, a);
        Kill(b, a, b);
        var body = Upload().Body;
        Assert.Equal("deaths=2,roundsPlayed=1", Counts(body, 1));
        Assert.Equal("kills=1,headshots=1,roundsPlayed=1", Counts(body, 2));
        Assert.Equal("", Counts(body, 3) + Counts(body, 4));
    }

    [Fact]
    public void JailBreak_WardenWhoDiedGetsNoWardenRound()
    {
        Load();
        Server.MapName = "ba_jail_x";
        var warden = Join(3, CsTeam.CounterTerrorist);
        RoundStart();
        // "/warden" works as well as "!W" and "!kom", and a ba_jail map counts as JailBreak. The
        // warden then dies with no attacker, and the CT win gives no warden round.
        Server.Say(warden, "/warden");
        Kill(null, warden);
        RoundEnd(CsTeam.CounterTerrorist);
        Assert.Equal("deaths=1,roundsPlayed=1", Counts(Upload().Body, 3));
    }

    [Theory]
    [InlineData("Test", false, "kills=1,headshots=1")]
    [InlineData("Sunucu [JB]", false, "kills=1,headshots=1,rebelKills=1,rebelWins=1")]
    [InlineData("Test", true, "kills=1,headshots=1,rebelKills=1,rebelWins=1")]
    public void JailBreak_OnlyOnAJailBreakMapNameOrForcedAndNoLastRequestWithTwoTsAlive(string serverName, bool force, string counts)
    {
        Load(c => (c.ServerName, c.ForceJailBreakMode) = (serverName, force));
        Server.MapName = "de_dust2";
        var (rebel, guard) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.CounterTerrorist));
        // With a second T alive there is no last request. Rebel counts appear only when the server
        // name holds [JB] or the mode is forced, since de_dust2 is not a JailBreak map.
        Join(3, CsTeam.Terrorist);
        Kill(rebel, guard);
        RoundEnd(CsTeam.Terrorist);
        Assert.Equal(counts, Counts(Upload().Body, 1));
    }

    [Fact]
    public void Lookup_FailedPrintsNothingMoreAndZeroDeathsShowKills()
    {
        Load();
        var (failed, flawless) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.Terrorist));
        // The first lookup's request gets a 500 and is taken from the queue, so Lookup's TryTake
        // below gets the second request.
        _statuses.Enqueue(500);
        Server.Say(failed, "!rank");
        Until(() => _requests.Count == 1);
        _requests.Take();

        // With no deaths, K/D shows the kill count, 5.00. With no headshots, HS is %0.
        Assert.Equal(" [ZENRETIX] Kill: 5 (K/D 5.00, %0 HS) | Isyan: 0 | Sure: 0sa 0dk",
            Lookup(flawless, "!rank", """{"found":true,"kills":5}""")[1]);
        // The failed lookup printed nothing after the loading line.
        Assert.Equal([Loading], failed.Chat);
    }

    [Fact]
    public void ChatCommandsOff_UploadsGoOn()
    {
        // With chat commands off, "!rank" prints nothing, but kills are still counted and
        // uploaded.
        Load(c => c.EnableChatCommands = false);
        var (killer, victim) = (Join(1, CsTeam.Terrorist), Join(2, CsTeam.CounterTerrorist));
        Server.Say(killer, "!rank");
        Kill(killer, victim);
        Assert.Equal("kills=1,headshots=1", Counts(Upload().Body, 1));
        Assert.Empty(killer.Chat);
    }
}
