/*
 * Keeps the current notifications in one shared instance, keyed by id so that a message with an
 * existing id replaces the old one, and chooses which message to show.
 */
namespace Garrotix.Notification;

public sealed class NotificationCenter
{
    public static NotificationCenter Current { get; } = new();

    private readonly Dictionary<string, NotificationMessage> _byId = new();

    public void Upsert(NotificationMessage message) => _byId[message.Id] = message;

    public void Remove(string id) => _byId.Remove(id);

    public bool Has(string id) => _byId.ContainsKey(id);

    public NotificationMessage? Get(string id) => _byId.GetValueOrDefault(id);

    public bool HasBlocking => _byId.Values.Any(m => m.Kind == NotificationKind.Blocking);

    /// <summary>
    /// Highest Priority wins, with ties broken by id; for example, a blocking "cap" (91) beats an
    /// informational message (10). This returns null when there are no messages.
    /// </summary>
    public NotificationMessage? Effective =>
        _byId.Values.OrderByDescending(Priority).ThenBy(m => m.Id).FirstOrDefault();

    private static int Priority(NotificationMessage m)
    {
        if (m.Id == NotificationMessage.StartupId) return 100;
        if (m.Kind == NotificationKind.Blocking)
            return m.Id switch
            {
                NotificationMessage.ForceUpdateId => 92,
                NotificationMessage.CapId => 91,
                _ => 90,
            };
        return 10;
    }
}
