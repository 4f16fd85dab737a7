/*
 * Builds a notification from the server config's adminMessage object. It returns null unless both
 * the config and adminMessage are JSON objects, and it uses empty strings for a missing header or
 * body.
 */
using System.Text.Json;

namespace Garrotix.Notification;

public sealed record NotificationMessage(
    string Id,
    NotificationKind Kind,
    string Header,
    string Body,
    string? ActionLabel,
    string? ActionUrl)
{
    public const string CapId = "cap";
    public const string StartupId = "startup";
    public const string ForceUpdateId = "force_update";

    public static NotificationMessage? FromServerConfig(JsonElement config)
    {
        if (config.ValueKind != JsonValueKind.Object ||
            !config.TryGetProperty("adminMessage", out var am) ||
            am.ValueKind != JsonValueKind.Object)
            return null;

        // A missing id falls back to "server_admin"; "auto_token_cap" becomes CapId so that
        // NotificationCenter ranks it as the cap message.
        string id = GetString(am, "id") ?? "server_admin";
        if (id == "auto_token_cap") id = CapId;

        // Only a type of BLOCKING, in any letter case, is blocking; a missing or different type is
        // informational.
        var kind = string.Equals(GetString(am, "type"), "BLOCKING", StringComparison.OrdinalIgnoreCase)
            ? NotificationKind.Blocking
            : NotificationKind.Informational;

        return new NotificationMessage(
            Id: id,
            Kind: kind,
            Header: GetString(am, "headerText") ?? string.Empty,
            Body: GetString(am, "bodyMarkdown") ?? string.Empty,
            ActionLabel: GetString(am, "actionLabel"),
            ActionUrl: GetString(am, "actionUrl"));
    }

    /// <summary>
    /// Non-string values count as absent.
    /// </summary>
    private static string? GetString(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
