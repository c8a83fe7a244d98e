/*
 * Holds per-player Jailbreak counters gathered during a session, plus the shapes that a player
 * lookup's JSON body is read into. The lookup types map their properties to camelCase JSON keys
 * with System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace ZENRETIX;

/// <summary>Live per-session Jailbreak stat deltas.</summary>
internal sealed class PlayerStatDelta
{
    public string Name = "";
    public int Kills;
    public int Deaths;
    public int Headshots;
    public int Assists;
    public int Mvp;
    public int RoundsPlayed;
    public int RebelKills;
    public int RebelWins;
    public int CtKills;
    public int WardenRounds;
    public int LrWins;

    /// <summary>
    /// True as soon as any one counter is above zero, so a delta whose counters are all zero or
    /// negative reports false; Name is not checked.
    /// </summary>
    public bool HasAny
        => Kills > 0 || Deaths > 0 || Headshots > 0 || Assists > 0 || Mvp > 0 || RoundsPlayed > 0
           || RebelKills > 0 || RebelWins > 0 || CtKills > 0 || WardenRounds > 0 || LrWins > 0;
}

/// <summary>Player lookup response body — multi-server global aggregates.</summary>
internal sealed class PlayerLookupResponse
{
    /// <summary>
    /// A key missing from the JSON leaves its property at the default, so Found reads false and
    /// counts read 0.
    /// </summary>
    [JsonPropertyName("found")] public bool Found { get; set; }
    [JsonPropertyName("kills")] public int Kills { get; set; }
    [JsonPropertyName("deaths")] public int Deaths { get; set; }
    [JsonPropertyName("headshots")] public int Headshots { get; set; }
    [JsonPropertyName("rebelKills")] public int RebelKills { get; set; }
    [JsonPropertyName("rebelWins")] public int RebelWins { get; set; }
    [JsonPropertyName("wardenRounds")] public int WardenRounds { get; set; }
    [JsonPropertyName("lrWins")] public int LrWins { get; set; }
    [JsonPropertyName("playtimeSec")] public int PlaytimeSec { get; set; }
    /// <summary>
    /// Stays null when the body has no "ranks" object.
    /// </summary>
    [JsonPropertyName("ranks")] public PlayerLookupRanks? Ranks { get; set; }
    [JsonPropertyName("profileUrl")] public string ProfileUrl { get; set; } = "";
}

/// <summary>Optional standings in each dimension (global leaderboard tables).</summary>
internal sealed class PlayerLookupRanks
{
    /// <summary>
    /// Nullable, so a missing or null standing stays null instead of being read as rank 0.
    /// </summary>
    [JsonPropertyName("rebel")] public int? Rebel { get; set; }
    [JsonPropertyName("kills")] public int? Kills { get; set; }
    [JsonPropertyName("playtime")] public int? Playtime { get; set; }
}
