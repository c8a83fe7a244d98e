// Stand-in for the CounterStrikeSharp API and the CS2 server it runs in; neither can be had here.
// Only the members src/ calls, plus the server's side that example/ and the tests drive: the
// players, the map, the registered handlers, listeners, commands and timers, and the next-frame
// queue. Its state is static like the real API's, so its users must not run in parallel.
using System.Collections.Concurrent;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;
using Timer = CounterStrikeSharp.API.Modules.Timers.Timer;

namespace CounterStrikeSharp.API;

public static class Server
{
    public static string MapName { get; set; } = "";
    internal static float CurrentTime { get; private set; }
    public static readonly List<CCSPlayerController> Players = new();

    internal static readonly List<Timer> Timers = new();
    internal static readonly List<(Type Type, Func<GameEvent, HookResult> Handler)> EventHandlers = new();
    internal static readonly List<(string Name, Func<CCSPlayerController?, CommandInfo, HookResult> Handler)> Listeners = new();
    internal static readonly Dictionary<string, Action<CCSPlayerController?, CommandInfo>> Commands = new();
    private static readonly ConcurrentQueue<Action> Frames = new();

    public static void NextFrame(Action task) => Frames.Enqueue(task);

    public static void FireEvent(GameEvent e)
    {
        foreach (var h in EventHandlers.Where(h => h.Type == e.GetType()).ToList())
            h.Handler(e);
    }

    /// <summary>A player's chat line: the "say" listeners get it as argument 1, then "!name" or "/name" runs css_name.</summary>
    public static void Say(CCSPlayerController player, string text)
    {
        foreach (var l in Listeners.Where(l => l.Name == "say").ToList())
            l.Handler(player, new CommandInfo("say", text));

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || (text[0] != '!' && text[0] != '/')) return;
        var name = "css_" + words[0][1..].ToLowerInvariant();
        if (Commands.TryGetValue(name, out var command))
            command(player, new CommandInfo([name, .. words[1..]]));
    }

    /// <summary>Lets game time pass: timers that fall due fire in order, then next-frame work runs.</summary>
    public static void RunFor(float seconds)
    {
        var end = CurrentTime + seconds;
        Timer? timer;
        while ((timer = Timers.Where(t => t.Due <= end).MinBy(t => t.Due)) != null)
        {
            CurrentTime = timer.Due;
            if (timer.Flags?.HasFlag(TimerFlags.REPEAT) == true) timer.Due += timer.Interval;
            else Timers.Remove(timer);
            timer.Callback();
        }
        CurrentTime = end;
        while (Frames.TryDequeue(out var task)) task();
    }

    public static void Reset()
    {
        MapName = "";
        CurrentTime = 0;
        Players.Clear();
        Timers.Clear();
        EventHandlers.Clear();
        Listeners.Clear();
        Commands.Clear();
        Frames.Clear();
    }
}

public static class Utilities
{
    public static List<CCSPlayerController> GetPlayers() => Server.Players.ToList();

    public static CCSPlayerController? GetPlayerFromSteamId(ulong steamId) =>
        Server.Players.FirstOrDefault(p => p.SteamID == steamId);
}
