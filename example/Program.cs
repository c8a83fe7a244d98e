// Does the host's part: loads the plugin with a config file, then plays the CS2 server's part
// from typed console commands while game time keeps running.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

// Printed whenever a command cannot be parsed or names an unknown player (see the catch below);
// the loop then carries on.
const string Usage = "Komutlar: map NAME | join STEAMID NAME T|CT|SPEC | leave STEAMID | roundstart | kill ATTACKER VICTIM [hs] [ASSISTER] | mvp STEAMID | roundend T|CT | say STEAMID TEXT | wait SECONDS | quit";
if (args.Length != 1)
{
    Console.WriteLine("Kullanim: dotnet run --project example -- CONFIG.json");
    return 1;
}

// A malformed file makes Deserialize throw, and that exception ends the program, because nothing
// here catches it.
var config = JsonSerializer.Deserialize<ZENRETIX.ZENRETIXConfig>(File.ReadAllText(args[0]))!;
using var loggers = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
var plugin = new ZENRETIX.ZENRETIX { Logger = loggers.CreateLogger("ZENRETIX") };
// The config is handed over before Load, the same order the tests use.
plugin.OnConfigParsed(config);
plugin.Load(false);

var input = new BlockingCollection<string?>();
// Reads console lines on a background thread so the main loop can keep game time moving. When
// input ends, ReadLine gives null, which is queued and stops the thread. IsBackground lets the
// process exit after quit even while a read is blocking.
new Thread(() => { string? line; do input.Add(line = Console.ReadLine()); while (line != null); }) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
var last = clock.Elapsed;
var busyUntil = TimeSpan.Zero;
while (true)
{
    string? line = "";
    // While a wait is running, nothing is taken from the queue, so commands typed meanwhile pile
    // up and run once busyUntil passes. Otherwise the loop waits at most 50 ms for a line, so time
    // still advances about every 50 ms without input.
    if (clock.Elapsed < busyUntil) Thread.Sleep(50);
    else if (!input.TryTake(out line, 50)) line = "";
    var now = clock.Elapsed;
    Server.RunFor((float)(now - last).TotalSeconds);
    last = now;
    // A null line means console input has ended.
    if (line == null || line.Trim() == "quit") break;
    if (line.Trim() == "") continue;
    try
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // ulong.Parse throws FormatException or OverflowException on a bad id. First throws
        // InvalidOperationException when no listed player has it. The catch below turns all three
        // into the usage text.
        CCSPlayerController Player(string id) => Server.Players.First(p => p.SteamID == ulong.Parse(id));
        switch (w[0])
        {
            case "map": Server.MapName = w[1]; break;
            case "join":
                var team = w[3] switch { "T" => CsTeam.Terrorist, "CT" => CsTeam.CounterTerrorist, "SPEC" => CsTeam.Spectator, _ => throw new FormatException() };
                var joined = new CCSPlayerController { SteamID = ulong.Parse(w[1]), PlayerName = w[2], Team = team };
                Server.Players.Add(joined);
                Server.FireEvent(new EventPlayerActivate { Userid = joined });
                break;
            case "leave":
                var leaving = Player(w[1]);
                Server.FireEvent(new EventPlayerDisconnect { Userid = leaving });
                Server.Players.Remove(leaving);
                break;
            case "roundstart":
                Server.Players.ForEach(p => p.PawnIsAlive = true);
                Server.FireEvent(new EventRoundStart());
                break;
            case "kill":
                // "kill 1 3 hs 2" means player 1 kills 3 with a headshot, assisted by 2. An
                // attacker of "0" fires the death with no attacker. After the two ids, "hs"
                // anywhere sets Headshot, and the first other word is the assister's id. The
                // victim is marked dead before the event fires.
                var victim = Player(w[2]);
                victim.PawnIsAlive = false;
                Server.FireEvent(new EventPlayerDeath
                {
                    Userid = victim,
                    Attacker = w[1] == "0" ? null : Player(w[1]),
                    Headshot = w.Skip(3).Contains("hs"),
                    Assister = w.Skip(3).Where(a => a != "hs").Select(Player).FirstOrDefault(),
                });
                break;
            case "mvp": Server.FireEvent(new EventRoundMvp { Userid = Player(w[1]) }); break;
            case "roundend":
                var winner = w[1] switch { "T" => CsTeam.Terrorist, "CT" => CsTeam.CounterTerrorist, _ => throw new FormatException() };
                // The winner is sent as the CsTeam number, 2 for T and 3 for CT.
                Server.FireEvent(new EventRoundEnd { Winner = (int)winner });
                break;
            case "say": Server.Say(Player(w[1]), string.Join(' ', w[2..])); break;
            case "wait": busyUntil = clock.Elapsed + TimeSpan.FromSeconds(double.Parse(w[1])); break;
            default: throw new FormatException();
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidOperationException or OverflowException)
    {
        Console.WriteLine(Usage);
    }
}
// Reached on quit or at the end of input.
plugin.Unload(false);
return 0;
