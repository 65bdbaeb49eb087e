/*
 * Checks ClientSettings against a settings.json in a temporary folder that each xUnit test
 * instance creates and Dispose deletes. Each test writes the file as raw text or a JsonObject,
 * calls TryRead or Apply with a client.exe path in that folder, then reads the file back to check
 * its keys. The last two tests cover the host and version checks that the window runs before
 * saving.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using BraleVo.Models;
using BraleVo.Services;
using Xunit;

namespace BraleVo.Tests;

/// <summary>Reading and applying the client's settings.json, and the host and version rules.</summary>
public sealed class ClientSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bralevo-").FullName;

    /// <summary>
    /// No client.exe is ever created: the tests expect ClientSettings to find settings.json beside
    /// this path by its location alone.
    /// </summary>
    private string ClientExe => Path.Combine(_dir, "client.exe");

    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Parses the file from disk, so asserts check what Apply actually wrote; it throws if the top
    /// level is not an object.
    /// </summary>
    private JsonObject ReadBack() => JsonNode.Parse(File.ReadAllText(SettingsPath))!.AsObject();

    [Fact]
    public void TryRead_ReadsTheFileAndTakesThePortAsNumberOrText()
    {
        Assert.Null(ClientSettings.TryRead(ClientExe));

        File.WriteAllText(SettingsPath,
            """{"ip":"play.example.net","port":2600,"ultimaonlinedirectory":"/games/uo","last_server_name":"Main","clientversion":"7.0.15"}""");
        Assert.Equal(
            new ClientSettingsSnapshot("play.example.net", 2600, "/games/uo", "Main", "7.0.15"),
            ClientSettings.TryRead(ClientExe));

        // A quoted port such as "2601" is taken as 2601, text that isn't a number gives 2593, and
        // a top-level array makes TryRead return null.
        File.WriteAllText(SettingsPath, """{"port":"2601"}""");
        Assert.Equal(2601, ClientSettings.TryRead(ClientExe)!.Port);
        File.WriteAllText(SettingsPath, """{"port":"abc"}""");
        Assert.Equal(2593, ClientSettings.TryRead(ClientExe)!.Port);
        File.WriteAllText(SettingsPath, "[1, 2]");
        Assert.Null(ClientSettings.TryRead(ClientExe));
    }

    [Fact]
    public void Apply_WritesTheServerAndKeepsUnknownKeys()
    {
        File.WriteAllText(SettingsPath, """{"ultimaonlinedirectory":"/old","clientversion":"7.0.1","volume":5}""");

        ClientSettings.Apply(ClientExe, new ShardEntry(" tcp://play, example .net. ", 2594), "/games/uo", null, " 7.0.15a ");
        var root = ReadBack();
        Assert.Equal("play.example.net", (string?)root["ip"]);
        Assert.Equal(2594, (int?)root["port"]);
        Assert.Equal("/games/uo", (string?)root["ultimaonlinedirectory"]);
        Assert.Equal("7.0.15a", (string?)root["clientversion"]);
        Assert.Equal(5, (int?)root["volume"]);

        // A blank version removes the key, while a blank game folder keeps the one there.
        ClientSettings.Apply(ClientExe, new ShardEntry("play.example.net", 2594), " ", null, "");
        root = ReadBack();
        Assert.False(root.ContainsKey("clientversion"));
        Assert.Equal("/games/uo", (string?)root["ultimaonlinedirectory"]);
    }

    [Fact]
    public void Apply_WiresThePackUnlessTheUsersPathHoldsAManifest()
    {
        // The managed pack holds manifest.json itself, while own/data holds none but its parent
        // own does, which the second case relies on.
        var pack = Directory.CreateDirectory(Path.Combine(_dir, "pack")).FullName;
        File.WriteAllText(Path.Combine(pack, "manifest.json"), "{}");
        var own = Directory.CreateDirectory(Path.Combine(_dir, "own", "data")).FullName;
        File.WriteAllText(Path.Combine(_dir, "own", "manifest.json"), "{}");

        // A manifest-less path is replaced by the managed pack.
        File.WriteAllText(SettingsPath, new JsonObject { ["asset_pack_path"] = _dir }.ToJsonString());
        // The existing path is the test folder, which has no manifest, so Apply must point at the
        // pack and set both flags.
        ClientSettings.Apply(ClientExe, new ShardEntry("play.example.net", 2593), null, pack, null);
        var root = ReadBack();
        Assert.Equal(pack, (string?)root["asset_pack_path"]);
        Assert.True((bool?)root["asset_streaming_enabled"]);
        Assert.True((bool?)root["asset_pack_required"]);

        // The user's folder, given with a trailing separator, has manifest.json in its parent.
        var userPath = own + Path.DirectorySeparatorChar;
        root["asset_pack_path"] = userPath;
        File.WriteAllText(SettingsPath, root.ToJsonString());
        // The user's path is kept exactly as given, trailing separator included, instead of being
        // swapped for the pack.
        ClientSettings.Apply(ClientExe, new ShardEntry("play.example.net", 2593), null, pack, null);
        Assert.Equal(userPath, (string?)ReadBack()["asset_pack_path"]);
    }

    [Fact]
    public void Apply_RefusesUnreadableJsonAndLeavesTheFile()
    {
        File.WriteAllText(SettingsPath, "{ broken");
        // Apply must throw before writing anything, so the broken text is still there unchanged.
        Assert.Throws<InvalidOperationException>(
            () => ClientSettings.Apply(ClientExe, new ShardEntry("play.example.net", 2593), null, null, null));
        Assert.Equal("{ broken", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void IsConnectableHost_FollowsTheHostRules()
    {
        Assert.True(ClientSettings.IsConnectableHost(" Play.Example.net. "));
        Assert.True(ClientSettings.IsConnectableHost("wss://play.example.net:2593/ws"));
        Assert.False(ClientSettings.IsConnectableHost(" . "));
        Assert.False(ClientSettings.IsConnectableHost("play.example.net:2593"));
        Assert.False(ClientSettings.IsConnectableHost("play..example.net"));
        Assert.False(ClientSettings.IsConnectableHost("play.-example.net"));
    }

    [Fact]
    public void IsVersionText_FollowsTheVersionRules()
    {
        // Blank is valid, matching Apply removing the key on a blank version. 7 fails with one
        // part, 1.256 and 1.99999999999 fail on part size, and a letter is accepted only at the
        // end of the last part, so 1.2a.3 and 1.2- fail.
        Assert.True(ClientSettings.IsVersionText(" "));
        Assert.True(ClientSettings.IsVersionText("7.0.15a"));
        Assert.False(ClientSettings.IsVersionText("7"));
        Assert.False(ClientSettings.IsVersionText("1.x"));
        Assert.False(ClientSettings.IsVersionText("1.256"));
        Assert.False(ClientSettings.IsVersionText("1.99999999999"));
        Assert.False(ClientSettings.IsVersionText("1.2a.3"));
        Assert.False(ClientSettings.IsVersionText("1.2-"));
    }
}
