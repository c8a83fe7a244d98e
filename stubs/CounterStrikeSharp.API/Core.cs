// Stand-in for the CounterStrikeSharp API's plugin types and game objects (see Server.cs); the
// plugin registers through BasePlugin into the stand-in server's state.
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;
using Timer = CounterStrikeSharp.API.Modules.Timers.Timer;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CounterStrikeSharp.API.Core
{
    public abstract class BasePlugin
    {
        public abstract string ModuleName { get; }
        public abstract string ModuleVersion { get; }
        public virtual string ModuleAuthor => "";
        public virtual string ModuleDescription => "";
        public ILogger Logger { get; set; } = NullLogger.Instance;

        public virtual void Load(bool hotReload) { }
        public virtual void Unload(bool hotReload) { }

        public Timer AddTimer(float interval, Action callback, TimerFlags? flags = null)
        {
            var timer = new Timer(interval, callback, flags) { Due = Server.CurrentTime + interval };
            Server.Timers.Add(timer);
            return timer;
        }

        /// <summary>
        /// This stub ignores hookMode and hands every handler a new GameEventInfo, whereas
        /// CounterStrikeSharp registers the handler as a pre or post hook by hookMode.
        /// </summary>
        public void RegisterEventHandler<T>(Func<T, GameEventInfo, HookResult> handler, HookMode hookMode) where T : GameEvent =>
            Server.EventHandlers.Add((typeof(T), e => handler((T)e, new GameEventInfo())));

        /// <summary>
        /// hookMode is ignored here too.
        /// </summary>
        public void AddCommandListener(string name, Func<CCSPlayerController?, CommandInfo, HookResult> handler, HookMode hookMode) =>
            Server.Listeners.Add((name, handler));

        public void AddCommand(string name, string description, Action<CCSPlayerController?, CommandInfo> handler) =>
            Server.Commands[name] = handler;
    }

    public class BasePluginConfig { }

    public interface IPluginConfig<T> where T : BasePluginConfig, new()
    {
        T Config { get; set; }
        void OnConfigParsed(T config);
    }

    public class CCSPlayerController
    {
        public bool IsValid { get; set; } = true;
        public bool IsBot { get; set; }
        public bool IsHLTV { get; set; }
        public ulong SteamID { get; set; }
        public string PlayerName { get; set; } = "";
        public CsTeam Team { get; set; }
        public bool PawnIsAlive { get; set; } = true;
        public PlayerConnectedState Connected { get; set; }
        public int Score { get; set; }
        public uint Ping { get; set; }
        /// <summary>The lines this player was shown, colour codes left out.</summary>
        public List<string> Chat { get; } = new();

        /// <summary>
        /// Unlike CounterStrikeSharp, which sends the message to the player's client, this stub
        /// drops characters below a space (the colour codes) and keeps the text in Chat.
        /// </summary>
        public void PrintToChat(string message)
        {
            var text = string.Concat(message.Where(c => c >= ' '));
            Chat.Add(text);
            Console.WriteLine($"[chat -> {PlayerName}]{text}");
        }
    }

    public enum PlayerConnectedState { PlayerConnected }
    public enum HookResult { Continue }
    public enum HookMode { Post }
    public class GameEventInfo { }
    public abstract class GameEvent { }
    public class EventPlayerActivate : GameEvent { public CCSPlayerController? Userid { get; set; } }
    public class EventPlayerDisconnect : GameEvent { public CCSPlayerController? Userid { get; set; } }
    public class EventRoundMvp : GameEvent { public CCSPlayerController? Userid { get; set; } }
    public class EventRoundStart : GameEvent { }
    public class EventRoundEnd : GameEvent { public int Winner { get; set; } }

    public class EventPlayerDeath : GameEvent
    {
        public CCSPlayerController? Userid { get; set; }
        public CCSPlayerController? Attacker { get; set; }
        public CCSPlayerController? Assister { get; set; }
        public bool Headshot { get; set; }
    }
}

namespace CounterStrikeSharp.API.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MinimumApiVersion : Attribute
    {
        public MinimumApiVersion(int version) { }
    }
}

namespace CounterStrikeSharp.API.Modules.Commands
{
    public class CommandInfo(params string[] args)
    {
        public string GetArg(int index) => index < args.Length ? args[index] : "";
    }
}

namespace CounterStrikeSharp.API.Modules.Timers
{
    [Flags]
    public enum TimerFlags { REPEAT = 1 }

    public class Timer(float interval, Action callback, TimerFlags? flags)
    {
        internal float Interval => interval;
        internal Action Callback => callback;
        internal TimerFlags? Flags => flags;
        internal float Due { get; set; }
    }
}

namespace CounterStrikeSharp.API.Modules.Utils
{
    public enum CsTeam : byte { None = 0, Spectator = 1, Terrorist = 2, CounterTerrorist = 3 }

    /// <summary>The game's chat colour codes.</summary>
    public static class ChatColors
    {
        public const char Default = '\x01';
        public const char LightRed = '\x0F';
        public const char Green = '\x04';
        public const char Blue = '\x0B';
        public const char Lime = '\x06';
        public const char Gold = '\x10';
    }
}
