using System.Text.Json;

namespace Garrotix.Configuration;

public sealed record ModelOption(string Id, string Name);

/// <summary>
/// The models the server offers and the one in use: the user's choice (LocalSettings.ModelId)
/// while the server still lists it, else the server's default.
/// </summary>
public static class ModelCatalog
{
    public static IReadOnlyList<ModelOption> Available { get; private set; } = Array.Empty<ModelOption>();
    public static string? Selected { get; private set; }

    /// <summary>config.models: objects {id, name} or plain id strings; anything else is skipped.</summary>
    public static IReadOnlyList<ModelOption> ParseAvailable(JsonElement config)
    {
        var list = new List<ModelOption>();
        if (config.ValueKind != JsonValueKind.Object || !config.TryGetProperty("models", out var models)
            || models.ValueKind != JsonValueKind.Array) return list;
        foreach (var m in models.EnumerateArray())
        {
            if (m.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(m.GetString()))
                list.Add(new ModelOption(m.GetString()!, m.GetString()!));
            else if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("id", out var id)
                     && id.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(id.GetString()))
                list.Add(new ModelOption(id.GetString()!,
                    m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : id.GetString()!));
        }
        return list;
    }

    public static void Apply(IReadOnlyList<ModelOption> models, string? selected)
    {
        Available = models;
        var mine = LocalSettings.Current.ModelId;
        Selected = mine != null && models.Any(m => m.Id == mine) ? mine : selected;
    }

    /// <summary>The user's choice from the model chip, kept for the next queries and starts.</summary>
    public static void Choose(string id)
    {
        Selected = id;
        LocalSettings.Current.ModelId = id;
        LocalSettings.Current.Save();
    }
}
