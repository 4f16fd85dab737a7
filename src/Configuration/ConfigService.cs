using Garrotix.Hotkeys;

namespace Garrotix.Configuration;

/// <summary>
/// Applies a server config payload: model and default prompt (with bootstrap fallbacks),
/// heartbeat interval, model catalog and hotkeys.
/// </summary>
public static class ConfigService
{
    public static void Apply(System.Text.Json.JsonElement rawConfig, HotkeyManager hotkeys)
    {
        var server = ServerConfig.Parse(rawConfig);
        var bootstrap = BootstrapConfig.Load();
        var rc = RuntimeConfig.Current;

        // Server values win; the bundled bootstrap defaults fill gaps.
        var serverModel = server.Model ?? bootstrap.Model;
        var serverPrompt = server.DefaultPrompt ?? bootstrap.DefaultPrompt;

        // Assign only on value change.
        var modelChanged = rc.Model != serverModel;
        var promptChanged = rc.ServerPrompt != serverPrompt;
        if (modelChanged) rc.Model = serverModel;
        if (promptChanged) rc.ServerPrompt = serverPrompt;

        // Heartbeat interval: applied only when present and > 0.
        if (server.HeartbeatIntervalSeconds is > 0 and var heartbeat)
            rc.HeartbeatIntervalSeconds = heartbeat;

        // Server-supplied model catalog.
        var availableModels = ModelCatalog.ParseAvailable(rawConfig);
        var selectedModel = server.DefaultModel ?? serverModel;
        ModelCatalog.Apply(availableModels, selectedModel);

        // Hotkeys: server combos over bootstrap defaults, then user overrides;
        // re-registered only when the effective map changed.
        var bootstrapHotkeys = HotkeyConfig.Load().Hotkeys;
        // The baseline has to be set before Effective() is called, because Effective() merges the
        // overrides onto it.
        HotkeyStore.SetBaseline(HotkeyMapper.ToWindowsCombos(server.Hotkeys, bootstrapHotkeys));
        // Reapply skips re-registration when the merged map equals the last one requested.
        var changed = hotkeys.Reapply(HotkeyStore.Effective());

        Diagnostics.Log($"config apply: modelChanged={modelChanged} serverPromptChanged={promptChanged} " +
                        $"hotkeysChanged={changed} hasOverride={rc.PromptOverride != null} model='{rc.Model}'");
    }
}
