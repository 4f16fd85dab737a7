namespace Garrotix.Configuration;

/// <summary>
/// The config in force for this session: the server's model and prompt (ConfigService keeps
/// them current), the user's prompt override and the heartbeat interval.
/// </summary>
public sealed class RuntimeConfig
{
    public static RuntimeConfig Current { get; } = new();

    public string Model { get; set; } = "";
    public string ServerPrompt { get; set; } = "";
    public int HeartbeatIntervalSeconds { get; set; } = 60;

    /// <summary>The user's own default prompt from the settings view; null when unset or blank.</summary>
    public string? PromptOverride =>
        string.IsNullOrWhiteSpace(LocalSettings.Current.PromptOverride) ? null : LocalSettings.Current.PromptOverride;
}
