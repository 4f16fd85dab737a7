using System.Text.Json;
using Garrotix.Notification;
using Garrotix.Session;
using Xunit;

namespace Garrotix.Tests;

public class NotificationTests
{
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement.Clone();

    [Fact]
    public void Usage_is_read_tolerantly()
    {
        // Missing or non-object input returns the shared Empty instance itself.
        Assert.Same(UsageState.Empty, UsageState.Parse(default));
        Assert.Same(UsageState.Empty, UsageState.Parse(Json("[1]")));
        var u = UsageState.Parse(Json(
            "{\"tokensUsed\":900,\"tokensRemaining\":3000000000,\"tokenCap\":1000,\"usageWarning75\":true," +
            "\"usageWarning90\":\"true\",\"plan\":\"free\",\"subscriptionStatus\":7}"));
        // 3000000000 exceeds int range and reads as 0. The string "true" is not a bool, and a
        // non-string status becomes "".
        Assert.Equal(new UsageState(900, 0, 1000, true, false, false, "free", ""), u);
    }

    [Fact]
    public void Admin_messages_become_notices()
    {
        // adminMessage must be an object; a plain string yields no notice.
        Assert.Null(NotificationMessage.FromServerConfig(Json("{\"adminMessage\":\"text\"}")));
        Assert.Null(NotificationMessage.FromServerConfig(default));
        var cap = NotificationMessage.FromServerConfig(Json(
            "{\"adminMessage\":{\"id\":\"auto_token_cap\",\"type\":\"blocking\",\"headerText\":\"Out\",\"actionUrl\":\"u\"}}"))!;
        // The id auto_token_cap maps to CapId. A missing body becomes "".
        Assert.Equal(new NotificationMessage(NotificationMessage.CapId, NotificationKind.Blocking, "Out", "", null, "u"), cap);
        var info = NotificationMessage.FromServerConfig(Json("{\"adminMessage\":{\"type\":\"WARN\",\"bodyMarkdown\":\"b\"}}"))!;
        // Without an id the notice is "server_admin". An unknown type falls back to Informational.
        Assert.Equal(("server_admin", NotificationKind.Informational, "b"), (info.Id, info.Kind, info.Body));
    }

    [Fact]
    public void The_center_shows_the_highest_priority_notice()
    {
        // Priority: startup, then force update, then cap, then other blocking, then informational.
        // Ties go to the lower id. Startup wins even as informational.
        var c = new NotificationCenter();
        NotificationMessage M(string id, NotificationKind k) => new(id, k, id, "", null, null);
        c.Upsert(M("b_info", NotificationKind.Informational));
        c.Upsert(M("a_info", NotificationKind.Informational));
        Assert.False(c.HasBlocking);
        Assert.Equal("a_info", c.Effective!.Id);
        c.Upsert(M("admin", NotificationKind.Blocking));
        Assert.Equal("admin", c.Effective!.Id);
        c.Upsert(M(NotificationMessage.CapId, NotificationKind.Blocking));
        Assert.Equal(NotificationMessage.CapId, c.Effective!.Id);
        c.Upsert(M(NotificationMessage.ForceUpdateId, NotificationKind.Blocking));
        Assert.Equal(NotificationMessage.ForceUpdateId, c.Effective!.Id);
        c.Upsert(M(NotificationMessage.StartupId, NotificationKind.Informational));
        Assert.Equal(NotificationMessage.StartupId, c.Effective!.Id);
        Assert.True(c.HasBlocking);
        c.Remove(NotificationMessage.StartupId);
        // Upsert replaces by id, so a force update demoted to informational drops below the cap
        // notice.
        c.Upsert(M(NotificationMessage.ForceUpdateId, NotificationKind.Informational));
        Assert.Equal(NotificationMessage.CapId, c.Effective!.Id);
    }
}
