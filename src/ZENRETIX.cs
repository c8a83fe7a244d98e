/*
 * Collects per-player match statistics in memory from round, death, MVP and chat events, and sends
 * them on a repeating timer to a configured HTTP endpoint together with a snapshot of connected
 * players. Event handlers add increments into per-SteamID delta records under one shared lock.
 * SendPlayerData drains those records on the game thread, serializes them, and posts them from a
 * background task, adding the counts back if the request fails. JailBreak counters for rebels,
 * last-request wins and warden rounds are counted only while IsJailBreakMap is true, and the
 * warden is taken from chat. Chat commands fetch a player's stored totals from the same API and
 * print them on a later game frame.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

namespace ZENRETIX;

[MinimumApiVersion(197)]
public class ZENRETIX : BasePlugin, IPluginConfig<ZENRETIXConfig>
{
    public override string ModuleName => "ZENRETIX";
    public override string ModuleVersion => "2.0.0";
    public override string ModuleAuthor => "ZENRETIX";
    public override string ModuleDescription => "ZENRETIX canli sunucu, oyuncu ve JailBreak isyan takip eklentisi - serverstats.example";

    /// <summary>
    /// Replaced in OnConfigParsed; Load reads ApiKey and ServerIp from whatever instance is here at
    /// that point.
    /// </summary>
    public ZENRETIXConfig Config { get; set; } = new();

    /// <summary>
    /// One client is shared by the lookup and upload tasks; the 10-second timeout makes a hanging
    /// request end in their catch blocks.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Activation time per SteamID, used for the session duration in each upload; a player with no
    /// recorded activation reports 0.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, DateTime> _connectTimes = new();
    /// <summary>
    /// Last stats-command time per SteamID, used for the 15-second cooldown and cleared on
    /// disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, DateTime> _cmdCooldowns = new();

    /// <summary>
    /// Guards _deltas, _roundRebels and the warden id, because game-thread handlers and
    /// RestoreDeltas on a thread-pool thread both change them.
    /// </summary>
    private readonly object _deltaLock = new();
    /// <summary>
    /// Holds increments since the last drain, not lifetime totals, so each upload carries only new
    /// counts.
    /// </summary>
    private readonly Dictionary<ulong, PlayerStatDelta> _deltas = new();
    /// <summary>
    /// Terrorists who killed a CT this round; each gets one RebelWins if the Terrorists win the
    /// round.
    /// </summary>
    private readonly HashSet<ulong> _roundRebels = new();
    /// <summary>
    /// 0 means no warden; it is set from chat and cleared at round start, on the warden's death or
    /// on disconnect.
    /// </summary>
    private ulong _currentWardenSteamId = 0;

    public void OnConfigParsed(ZENRETIXConfig config)
    {
        Config = config;
        if (string.IsNullOrEmpty(config.ApiKey))
            Logger.LogError("[ZENRETIX] API key ayarlanmamis! Config dosyasini kontrol edin.");
        if (string.IsNullOrEmpty(config.ServerIp))
            Logger.LogError("[ZENRETIX] Server IP ayarlanmamis! Config dosyasini kontrol edin.");
    }

    public override void Load(bool hotReload)
    {
        Logger.LogInformation("[ZENRETIX] v2.0.0 eklentisi yuklendi - serverstats.example");

        // Without both values nothing below is registered, so no timer, events or commands run.
        if (string.IsNullOrEmpty(Config.ApiKey) || string.IsNullOrEmpty(Config.ServerIp))
        {
            Logger.LogError("[ZENRETIX] ApiKey ve ServerIp config dosyasinda ayarlanmali!");
            return;
        }

        // Toplu veri gonder — gameplay thread disinda HTTP
        float interval = Math.Clamp(Config.UpdateInterval, 15f, 300f);
        AddTimer(interval, SendPlayerData, TimerFlags.REPEAT);
        Logger.LogInformation($"[ZENRETIX] Her {interval} saniyede toplu veri gonderilecek: {Config.ServerIp}");

        // Oyun olaylari
        RegisterEventHandler<EventPlayerActivate>(OnPlayerActivate, HookMode.Post);
        RegisterEventHandler<EventPlayerDisconnect>(OnPlayerDisconnect, HookMode.Post);
        RegisterEventHandler<EventRoundStart>(OnRoundStart, HookMode.Post);
        RegisterEventHandler<EventPlayerDeath>(OnPlayerDeath, HookMode.Post);
        RegisterEventHandler<EventRoundMvp>(OnRoundMvp, HookMode.Post);
        RegisterEventHandler<EventRoundEnd>(OnRoundEnd, HookMode.Post);

        // Chat listener (Warden Takip)
        AddCommandListener("say", OnSayListener, HookMode.Post);

        // Chat komutlari
        if (Config.EnableChatCommands)
        {
            // All three names share one handler, which picks its output by the command name.
            AddCommand("css_isyan", "ZENRETIX JailBreak isyan istatistikleri", OnStatsCommand);
            AddCommand("css_rank", "ZENRETIX genel oyuncu istatistikleri", OnStatsCommand);
            AddCommand("css_zenretix", "ZENRETIX profil linki ve istatistikleri", OnStatsCommand);
        }
    }

    public override void Unload(bool hotReload)
    {
        _connectTimes.Clear();
        _cmdCooldowns.Clear();
        // The lock is taken because a background RestoreDeltas may be writing at the same moment.
        lock (_deltaLock)
        {
            _deltas.Clear();
            _roundRebels.Clear();
            _currentWardenSteamId = 0;
        }
        _http.Dispose();
    }

    // --- JailBreak algilama ---

    private bool IsJailBreakMap()
    {
        // The config override wins over both the map-name and the server-name checks.
        if (Config.ForceJailBreakMode) return true;

        // Matching is case-insensitive, so "JB_Prison" becomes "jb_prison" and matches the prefix.
        var map = (Server.MapName ?? "").ToLowerInvariant();
        if (map.StartsWith("jb_") || map.Contains("jail")) return true;

        // Used only when the map name does not match.
        var name = (Config.ServerName ?? "").ToLowerInvariant();
        return name.Contains("jailbreak") || name.Contains("jail") || name.Contains("[jb]");
    }

    // --- Oyuncu dogrulama (bot/spectator filtresi) ---

    private static bool IsHumanPlayer(CCSPlayerController? p) =>
        p != null && p.IsValid && !p.IsBot && !p.IsHLTV && p.SteamID != 0;

    /// <summary>
    /// Callers must hold _deltaLock. An empty name keeps the stored one, so calls that pass ""
    /// never erase it, but a record first created that way has an empty name.
    /// </summary>
    private PlayerStatDelta GetOrCreateDeltaLocked(ulong steamId, string name)
    {
        if (!_deltas.TryGetValue(steamId, out var d))
        {
            d = new PlayerStatDelta { Name = name };
            _deltas[steamId] = d;
        }
        else if (!string.IsNullOrEmpty(name))
        {
            d.Name = name; // Ismi en guncel haliyle tut
        }
        return d;
    }

    // --- Olay Handlari (DELTA IN-MEMORY TRACKING) ---

    private HookResult OnPlayerActivate(EventPlayerActivate e, GameEventInfo info)
    {
        var p = e.Userid;
        if (IsHumanPlayer(p))
            _connectTimes[p!.SteamID] = DateTime.UtcNow;
        return HookResult.Continue;
    }

    private HookResult OnPlayerDisconnect(EventPlayerDisconnect e, GameEventInfo info)
    {
        var p = e.Userid;
        // Runs for any controller, bots included; removing a key that is absent does nothing.
        if (p != null)
        {
            _connectTimes.TryRemove(p.SteamID, out _);
            _cmdCooldowns.TryRemove(p.SteamID, out _);

            if (_currentWardenSteamId == p.SteamID)
            {
                _currentWardenSteamId = 0;
            }
        }
        return HookResult.Continue;
    }

    private HookResult OnRoundStart(EventRoundStart e, GameEventInfo info)
    {
        lock (_deltaLock)
        {
            // Rebels and the warden are reset at every round start, so each round's warden must
            // claim again in chat.
            _roundRebels.Clear();
            _currentWardenSteamId = 0; // Her round basinda Warden sifirlanır

            foreach (var p in Utilities.GetPlayers())
            {
                if (!IsHumanPlayer(p)) continue;
                // Only players on T or CT get a round counted; spectators and unassigned players
                // are skipped.
                if (p!.Team == CsTeam.Terrorist || p.Team == CsTeam.CounterTerrorist)
                    GetOrCreateDeltaLocked(p.SteamID, p.PlayerName ?? "").RoundsPlayed++;
            }
        }
        return HookResult.Continue;
    }

    private HookResult OnPlayerDeath(EventPlayerDeath e, GameEventInfo info)
    {
        var victim = e.Userid;
        var attacker = e.Attacker;
        var assister = e.Assister;

        // Evaluated once, outside the lock, and used for every JailBreak branch below.
        bool jb = IsJailBreakMap();

        lock (_deltaLock)
        {
            if (IsHumanPlayer(victim))
            {
                GetOrCreateDeltaLocked(victim!.SteamID, victim.PlayerName ?? "").Deaths++;

                // A dead warden is cleared, so a CT win after the warden dies gives no
                // WardenRounds.
                if (jb && victim!.SteamID == _currentWardenSteamId)
                {
                    _currentWardenSteamId = 0; // Warden oldu
                }
            }

            // Suicides give no kill, since attacker equals victim; world deaths have no human
            // attacker and are skipped too.
            if (IsHumanPlayer(attacker) && (victim == null || attacker!.SteamID != victim.SteamID))
            {
                var d = GetOrCreateDeltaLocked(attacker!.SteamID, attacker.PlayerName ?? "");
                d.Kills++;
                if (e.Headshot) d.Headshots++;

                // T killing CT counts as a rebel kill and CT killing T as a CT kill; same-team
                // kills still add to Kills but to neither of these.
                if (jb && victim != null && victim.IsValid)
                {
                    if (attacker!.Team == CsTeam.Terrorist && victim.Team == CsTeam.CounterTerrorist)
                    {
                        d.RebelKills++;
                        _roundRebels.Add(attacker.SteamID);
                    }
                    else if (attacker!.Team == CsTeam.CounterTerrorist && victim.Team == CsTeam.Terrorist)
                    {
                        d.CtKills++;
                    }
                }
            }

            // The assister is credited only when it is a different player from the attacker.
            if (IsHumanPlayer(assister) && (attacker == null || assister!.SteamID != attacker.SteamID))
                GetOrCreateDeltaLocked(assister!.SteamID, assister.PlayerName ?? "").Assists++;
        }
        return HookResult.Continue;
    }

    private HookResult OnRoundMvp(EventRoundMvp e, GameEventInfo info)
    {
        var p = e.Userid;
        if (IsHumanPlayer(p))
        {
            lock (_deltaLock)
            {
                GetOrCreateDeltaLocked(p!.SteamID, p.PlayerName ?? "").Mvp++;
            }
        }
        return HookResult.Continue;
    }

    private HookResult OnRoundEnd(EventRoundEnd e, GameEventInfo info)
    {
        if (!IsJailBreakMap())
            return HookResult.Continue;

        // Winner arrives as a raw team number and is compared against the CsTeam values below.
        var winner = (CsTeam)e.Winner;
        // The snapshot of living human Terrorists is taken before locking, since it reads only
        // game state.
        var aliveTs = Utilities.GetPlayers()
            .Where(p => IsHumanPlayer(p) && p!.Team == CsTeam.Terrorist && p.PawnIsAlive)
            .ToList();

        lock (_deltaLock)
        {
            if (winner == CsTeam.Terrorist)
            {
                foreach (var id in _roundRebels)
                    GetOrCreateDeltaLocked(id, "").RebelWins++;

                // Exactly one living Terrorist at a Terrorist win counts as a last-request win;
                // with two survivors nobody gets it.
                if (aliveTs.Count == 1)
                {
                    var lr = aliveTs[0];
                    GetOrCreateDeltaLocked(lr!.SteamID, lr.PlayerName ?? "").LrWins++;
                }
            }
            else if (winner == CsTeam.CounterTerrorist && _currentWardenSteamId > 0)
            {
                GetOrCreateDeltaLocked(_currentWardenSteamId, "").WardenRounds++;
            }

            // Cleared here and again at round start, so a rebel kill never carries into the next
            // round.
            _roundRebels.Clear();
        }

        return HookResult.Continue;
    }

    private HookResult OnSayListener(CCSPlayerController? player, CommandInfo commandInfo)
    {
        // The listener always returns Continue, so the chat message is still delivered to
        // everyone.
        if (!IsHumanPlayer(player) || !IsJailBreakMap())
            return HookResult.Continue;

        if (player!.Team != CsTeam.CounterTerrorist)
            return HookResult.Continue;

        // Trimmed and lowercased, so "  !W " matches "!w". Any CT who types a claim becomes
        // warden, and a later claim replaces an earlier one.
        string msg = (commandInfo.GetArg(1) ?? "").Trim().ToLowerInvariant();
        if (msg == "!w" || msg == "/w" || msg == "!warden" || msg == "/warden" || msg == "!komutcu" || msg == "/komutcu" || msg == "!kom" || msg == "/kom")
        {
            lock (_deltaLock)
            {
                _currentWardenSteamId = player.SteamID;
            }
        }

        return HookResult.Continue;
    }

    // --- Canli Sorgulama (Chat Komutlari) ---

    private void OnStatsCommand(CCSPlayerController? player, CommandInfo commandInfo)
    {
        if (!IsHumanPlayer(player)) return;
        var steamId = player!.SteamID;

        var now = DateTime.UtcNow;
        // A second call 10 seconds after the first is refused; at 15 seconds it is allowed. The
        // time is stored before the request, so failed lookups also start the cooldown.
        if (_cmdCooldowns.TryGetValue(steamId, out var last) && (now - last).TotalSeconds < 15)
        {
            player.PrintToChat($" {ChatColors.Gold}[ZENRETIX]{ChatColors.Default} Lutfen 15 saniye bekleyin.");
            return;
        }
        _cmdCooldowns[steamId] = now;

        // Only the id values go into the task, so the controller is not used off the game thread.
        var sidStr = steamId.ToString();
        var cmd = (commandInfo.GetArg(0) ?? "").ToLowerInvariant();
        // Only css_isyan contains "isyan", so it alone gets the rebel summary; css_rank and
        // css_zenretix show the general line.
        bool isIsyanCmd = cmd.Contains("isyan");

        player.PrintToChat($" {ChatColors.Gold}[ZENRETIX]{ChatColors.Default} Istatistikler yukleniyor...");

        // The HTTP call runs on the thread pool, and its results go back to the game thread
        // through Server.NextFrame.
        _ = Task.Run(async () =>
        {
            try
            {
                var url = (Config.ApiUrl.EndsWith("/") ? Config.ApiUrl : Config.ApiUrl + "/") + Uri.EscapeDataString(Config.ServerIp) + "?player=" + Uri.EscapeDataString(sidStr);
                using var response = await _http.GetAsync(url);

                // A failed status returns silently, so the player sees only the loading line.
                if (!response.IsSuccessStatusCode) return;

                var body = await response.Content.ReadAsStringAsync();
                var data = JsonSerializer.Deserialize<PlayerLookupResponse>(body);

                Server.NextFrame(() =>
                {
                    // The player is looked up again because they may have left while the request
                    // ran.
                    var p = Utilities.GetPlayerFromSteamId(steamId);
                    if (!IsHumanPlayer(p) || data == null) return;

                    // For example, 5430 seconds gives 1 hour and 30 minutes, because 5430 % 3600
                    // is 1830 and 1830 / 60 is 30.
                    int ptHrs = data.PlaytimeSec / 3600;
                    int ptMins = (data.PlaytimeSec % 3600) / 60;

                    if (isIsyanCmd)
                    {
                        // The rank suffix appears only when the response carries a rebel rank.
                        var rank = data.Ranks?.Rebel.HasValue == true ? $" #{data.Ranks.Rebel}" : "";
                        p!.PrintToChat(
                            $" {ChatColors.Gold}[ZENRETIX Isyan]{ChatColors.Default} Isyan Kill: {ChatColors.LightRed}{data.RebelKills}{ChatColors.Default}{rank} | " +
                            $"Zafer: {ChatColors.Green}{data.RebelWins}{ChatColors.Default} | LR: {ChatColors.Gold}{data.LrWins}{ChatColors.Default} | Komutcu: {ChatColors.Blue}{data.WardenRounds}"
                        );
                    }
                    else
                    {
                        // With zero deaths the kill count stands in for the ratio, so 7 kills and
                        // 0 deaths shows "7.00", while 10 kills and 4 deaths shows "2.50".
                        var kd = data.Deaths > 0 ? ((double)data.Kills / data.Deaths).ToString("F2") : data.Kills.ToString("F2");
                        // Integer division truncates the percentage: 7 of 20 gives 35, and 1 of 3
                        // gives 33.
                        var hsRate = data.Kills > 0 ? (data.Headshots * 100 / data.Kills) : 0;

                        p!.PrintToChat(
                            $" {ChatColors.Gold}[ZENRETIX]{ChatColors.Default} Kill: {ChatColors.Green}{data.Kills}{ChatColors.Default} (K/D {kd}, %{hsRate} HS) | " +
                            $"Isyan: {ChatColors.LightRed}{data.RebelKills}{ChatColors.Default} | Sure: {ptHrs}sa {ptMins}dk"
                        );
                    }

                    // Profil Linki
                    p!.PrintToChat(
                        $" {ChatColors.Gold}[ZENRETIX]{ChatColors.Default} Profil: {ChatColors.Lime}serverstats.example/oyuncu/{sidStr}"
                    );
                });
            }
            catch (Exception ex)
            {
                // Logged on the next frame so the logger is called from the game thread.
                Server.NextFrame(() => Logger.LogWarning("[ZENRETIX] Komut sorgu hatasi: " + ex.Message));
            }
        });
    }

    // --- Veri Toplama & Toplu Gonderim (Batch Upload) ---

    private Dictionary<ulong, PlayerStatDelta> DrainDeltas()
    {
        // The contents are handed off and cleared in one locked step, so events after this point
        // start fresh records instead of changing what is being sent.
        lock (_deltaLock)
        {
            var copy = new Dictionary<ulong, PlayerStatDelta>(_deltas);
            _deltas.Clear();
            return copy;
        }
    }

    /// <summary>
    /// Failed counts are merged with anything recorded since the drain, so 3 unsent kills plus 2
    /// new ones give 5.
    /// </summary>
    private void RestoreDeltas(Dictionary<ulong, PlayerStatDelta> failed)
    {
        lock (_deltaLock)
        {
            foreach (var kv in failed)
            {
                var d = GetOrCreateDeltaLocked(kv.Key, kv.Value.Name);
                d.Kills += kv.Value.Kills;
                d.Deaths += kv.Value.Deaths;
                d.Headshots += kv.Value.Headshots;
                d.Assists += kv.Value.Assists;
                d.Mvp += kv.Value.Mvp;
                d.RoundsPlayed += kv.Value.RoundsPlayed;
                d.RebelKills += kv.Value.RebelKills;
                d.RebelWins += kv.Value.RebelWins;
                d.CtKills += kv.Value.CtKills;
                d.WardenRounds += kv.Value.WardenRounds;
                d.LrWins += kv.Value.LrWins;
            }
        }
    }

    private void SendPlayerData()
    {
        try
        {
            // Only fully connected human players are listed; duration is the seconds since their
            // recorded activation.
            var players = Utilities.GetPlayers()
                .Where(p => IsHumanPlayer(p) && p!.Connected == PlayerConnectedState.PlayerConnected)
                .Select(p => new
                {
                    name = p!.PlayerName ?? "",
                    steamId = p.SteamID.ToString(),
                    score = p.Score,
                    duration = _connectTimes.TryGetValue(p.SteamID, out var ct)
                        ? (int)(DateTime.UtcNow - ct).TotalSeconds
                        : 0,
                    ping = p.Ping,
                })
                .ToList();

            // The drain happens on the game thread, so no event can add to a record between the
            // copy and the clear.
            var drained = DrainDeltas();
            var statsPayload = drained
                .Where(kv => kv.Value.HasAny)
                .Select(kv => new
                {
                    steamId = kv.Key.ToString(),
                    name = kv.Value.Name,
                    kills = kv.Value.Kills,
                    deaths = kv.Value.Deaths,
                    headshots = kv.Value.Headshots,
                    assists = kv.Value.Assists,
                    mvp = kv.Value.Mvp,
                    roundsPlayed = kv.Value.RoundsPlayed,
                    rebelKills = kv.Value.RebelKills,
                    rebelWins = kv.Value.RebelWins,
                    ctKills = kv.Value.CtKills,
                    wardenRounds = kv.Value.WardenRounds,
                    lrWins = kv.Value.LrWins,
                })
                .ToList();

            var mapName = Server.MapName ?? "";
            // The reported interval is the clamped value truncated, so 30.5 becomes 30.
            int intervalSecs = (int)Math.Clamp(Config.UpdateInterval, 15f, 300f);
            var modeStr = IsJailBreakMap() ? "JailBreak" : "";

            // Anonymous-type property names become the JSON keys exactly as written here.
            var payload = JsonSerializer.Serialize(new
            {
                players,
                deltas = statsPayload,
                map = mapName,
                mod = modeStr,
                serverName = Config.ServerName ?? "",
                interval = intervalSecs,
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // Same base-URL rule as the lookup, but with no player query.
                    var url = (Config.ApiUrl.EndsWith("/") ? Config.ApiUrl : Config.ApiUrl + "/") + Uri.EscapeDataString(Config.ServerIp);
                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    // The API key is sent as a request header.
                    request.Headers.Add("x-api-key", Config.ApiKey);
                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                    using var response = await _http.SendAsync(request);
                    // On a non-success status the drained counts go back into _deltas, so the next
                    // tick sends them again.
                    if (!response.IsSuccessStatusCode)
                    {
                        RestoreDeltas(drained);
                        var body = await response.Content.ReadAsStringAsync();
                        Server.NextFrame(() => Logger.LogWarning($"[ZENRETIX] API hatasi {response.StatusCode}: {body}"));
                    }
                }
                catch (Exception ex)
                {
                    RestoreDeltas(drained);
                    Server.NextFrame(() => Logger.LogWarning("[ZENRETIX] Gonderim hatasi: " + ex.Message));
                }
            });
        }
        catch (Exception ex)
        {
            Logger.LogWarning("[ZENRETIX] Oyuncu verisi toplama hatasi: " + ex.Message);
        }
    }
}
