using CounterStrikeSharp.API.Core;

namespace ZENRETIX;

/// <summary>
/// CounterStrikeSharp keeps these properties in the plugin's JSON config file, so renaming one
/// makes existing files lose that setting.
/// </summary>
public class ZENRETIXConfig : BasePluginConfig
{
    public string ApiUrl { get; set; } = "https://www.stats-service.example/api/server/";
    public string ApiKey { get; set; } = "";
    public string ServerIp { get; set; } = "";
    public string ServerName { get; set; } = "";
    /// <summary>
    /// Stats update interval in seconds.
    /// </summary>
    public float UpdateInterval { get; set; } = 60f;
    public bool EnableChatCommands { get; set; } = true;
    /// <summary>
    /// Force Jailbreak mode.
    /// </summary>
    public bool ForceJailBreakMode { get; set; } = false;
}
