using System.Text.Json;
using Garrotix.Configuration;
using Xunit;

namespace Garrotix.Tests;

public class ConfigTests
{
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement.Clone();

    [Fact]
    public void Server_config_is_read_tolerantly()
    {
        // A default JsonElement gives all nulls instead of throwing.
        Assert.Equal(new ServerConfig(null, null, null, null, null), ServerConfig.Parse(default));
        var c = ServerConfig.Parse(Json(
            "{\"model\":\"m\",\"defaultPrompt\":\" \",\"heartbeatIntervalSeconds\":\"30\",\"defaultModel\":\"d\"," +
            "\"hotkeys\":{\"capture\":\"⌘+⇧+K\",\"toggle\":5}}"));
        // A whitespace-only prompt reads as null. "30" as a JSON string is not taken as a number,
        // while 15 below is.
        Assert.Equal(("m", null, null, "d"), (c.Model, c.DefaultPrompt, c.HeartbeatIntervalSeconds, c.DefaultModel));
        // Hotkeys whose value is not a string are dropped.
        Assert.Equal(new Dictionary<string, string> { ["capture"] = "⌘+⇧+K" }, c.Hotkeys);
        Assert.Equal(15, ServerConfig.Parse(Json("{\"heartbeatIntervalSeconds\":15}")).HeartbeatIntervalSeconds);
    }

    [Fact]
    public void The_users_model_wins_while_the_server_lists_it()
    {
        var models = ModelCatalog.ParseAvailable(Json(
            "{\"models\":[{\"id\":\"a\",\"name\":\"Model A\"},\"b\",{\"name\":\"no id\"},7]}"));
        Assert.Equal(new[] { new ModelOption("a", "Model A"), new ModelOption("b", "b") }, models);
        Assert.Empty(ModelCatalog.ParseAvailable(default));

        // Choose persists the pick in LocalSettings. Apply keeps it while the list has it and
        // falls back to the server default otherwise, leaving the stored pick alone.
        ModelCatalog.Choose("b");
        ModelCatalog.Apply(models, "a");
        Assert.Equal("b", ModelCatalog.Selected);
        ModelCatalog.Apply(new[] { new ModelOption("a", "A") }, "a");
        Assert.Equal("a", ModelCatalog.Selected);
        Assert.Equal("b", LocalSettings.Current.ModelId);
        // LocalSettings is shared across tests, so undo the pick.
        LocalSettings.Current.ModelId = null;
    }
}
