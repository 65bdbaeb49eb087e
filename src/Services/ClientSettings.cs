using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraleVo.Models;

namespace BraleVo.Services;

/// <summary>
/// Launcher-owned view of the client's <c>settings.json</c>: the connect
/// target, the UO folder, the last server name and the client version.
/// Stored inside the client directory and written atomically; every key the
/// launcher does not know about is preserved.
/// </summary>
internal sealed record ClientSettingsSnapshot(
    string Ip, int Port, string? UoDirectory, string? LastServerName, string? ClientVersion);

internal static class ClientSettings
{
    private const string FileName = "settings.json";

    public static string PathFor(string clientExe)
        => Path.Combine(Path.GetDirectoryName(clientExe) ?? ".", FileName);

    /// <summary>Reads the snapshot, or null when absent/unreadable.</summary>
    public static ClientSettingsSnapshot? TryRead(string clientExe)
    {
        try
        {
            var path = PathFor(clientExe);
            if (!File.Exists(path)) return null;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return null;
            var ip = root["ip"]?.GetValue<string>() ?? "";
            // Default used when "port" is absent or holds neither an int nor numeric text, e.g.
            // "abc" keeps 2593.
            var port = 2593;
            if (root["port"] is JsonValue portValue)
            {
                // Both a JSON number and a quoted number like "2593" are accepted.
                if (portValue.TryGetValue<int>(out var numeric)) port = numeric;
                else if (portValue.TryGetValue<string>(out var text) && int.TryParse(text, out var parsed)) port = parsed;
            }

            return new ClientSettingsSnapshot(
                ip,
                port,
                root["ultimaonlinedirectory"]?.GetValue<string>(),
                root["last_server_name"]?.GetValue<string>(),
                root["clientversion"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets ip/port to the selected shard, the UO directory (when known),
    /// wires an already-installed pack via absolute asset_pack_path and
    /// asset_streaming_enabled, and — when <paramref name="clientVersion"/>
    /// is given — the display client version. An empty
    /// <paramref name="clientVersion"/> removes the key instead. Every other
    /// key is preserved.
    /// </summary>
    public static void Apply(
        string clientExe, ShardEntry shard, string? uoDirectory, string? packRoot,
        string? clientVersion)
    {
        var path = PathFor(clientExe);
        JsonObject root;
        if (File.Exists(path))
        {
            try
            {
                // Valid JSON that is not an object (an array, a number) is replaced by an empty
                // object, dropping its content; only a parse failure aborts.
                root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            }
            catch (JsonException ex)
            {
                // Surfacing unreadable JSON as an error instead of starting fresh keeps Apply from
                // wiping the user's other keys.
                throw new InvalidOperationException("settings.json could not be read: " + ex.Message, ex);
            }
        }
        else
        {
            root = new JsonObject();
        }

        root["ip"] = NormalizeHost(shard.Host);
        root["port"] = shard.Port;
        // A blank directory leaves any existing value untouched rather than clearing it.
        if (!string.IsNullOrWhiteSpace(uoDirectory)) root["ultimaonlinedirectory"] = uoDirectory;
        if (string.IsNullOrWhiteSpace(clientVersion))
        {
            root.Remove("clientversion");
        }
        else
        {
            // Unlike uoDirectory, a blank version removes the key so the client falls back to its
            // own.
            root["clientversion"] = clientVersion.Trim();
        }

        // Keep a valid existing pack wiring; only a missing or unusable
        // asset_pack_path is rewritten to the managed pack.
        if (!string.IsNullOrWhiteSpace(packRoot)
            && File.Exists(Path.Combine(packRoot, "manifest.json")))
        {
            // A non-string asset_pack_path (number, object) counts as missing and gets replaced by
            // packRoot.
            var current = root["asset_pack_path"] is JsonValue v && v.TryGetValue<string>(out var cur)
                ? cur
                : null;
            // A user-chosen path is kept when it, or its parent, holds manifest.json; only an
            // empty or manifest-less value is overwritten.
            if (string.IsNullOrWhiteSpace(current) || !HasPackManifest(current))
                root["asset_pack_path"] = packRoot;
            root["asset_streaming_enabled"] = true;
            root["asset_pack_required"] = true;
        }

        // Writing to a sibling .tmp and moving it over the target means a crash mid-write leaves
        // the old file intact rather than a truncated one.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Canonicalizes a user-entered host: trims, drops a leading tcp://,
    /// turns commas into dots, removes internal whitespace and strips
    /// trailing dots.
    /// </summary>
    public static string NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return string.Empty;
        var value = host.Trim();
        if (value.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
            value = value[6..];
        value = value.Replace(',', '.');
        // Removes inner spaces too, so "play. example .net" becomes "play.example.net".
        value = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // "host." becomes "host"; a lone "..." normalizes to empty.
        value = value.TrimEnd('.');
        return value;
    }

    /// <summary>
    /// "" or 2–4 dot-separated parts, each starting with a number 0–255;
    /// only the last part may be followed by letters.
    /// </summary>
    public static bool IsVersionText(string? version)
    {
        // Blank counts as valid because an empty version means removing the key in Apply.
        if (string.IsNullOrWhiteSpace(version)) return true;
        var parts = version.Trim().Split('.');
        if (parts.Length is < 2 or > 4) return false;

        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            var digits = 0;
            while (digits < part.Length && char.IsAsciiDigit(part[digits])) digits++;
            if (digits == 0) return false;
            // The digit run can overflow int, e.g. "99999999999", so TryParse failing also rejects
            // the part.
            if (!int.TryParse(part.AsSpan(0, digits), out var number) || number is < 0 or > 255)
                return false;

            if (i < parts.Length - 1)
            {
                // Middle parts must be digits only: "1.2a.3" fails, while "7.0.15a" passes.
                if (digits != part.Length) return false;
            }
            else
            {
                for (var j = digits; j < part.Length; j++)
                {
                    if (!char.IsAsciiLetter(part[j])) return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Connectable means a ws:// or wss:// address, or a normalized, non-empty
    /// name/address with no URL separators and no port, whose dot-separated
    /// labels are non-empty without leading/trailing hyphen. This does not
    /// test DNS or reachability.
    /// </summary>
    public static bool IsConnectableHost(string? host)
    {
        var value = NormalizeHost(host);
        if (value.Length == 0) return false;
        if (value.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            return true;
        // Rejecting ':' is what forbids a port here; the port travels separately in the settings
        // file.
        if (value.IndexOfAny(new[] { ',', ';', '/', '\\', '@', '#', '?', ':' }) >= 0)
            return false;
        return value.Split('.').All(label =>
            label.Length > 0 && !label.StartsWith('-') && !label.EndsWith('-'));
    }

    // A direct manifest.json, or one in the parent directory.
    private static bool HasPackManifest(string path)
    {
        try
        {
            // Trailing separators are trimmed so GetDirectoryName yields the real parent instead
            // of the same folder.
            var dir = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (File.Exists(Path.Combine(dir, "manifest.json"))) return true;

            var parent = Path.GetDirectoryName(dir);
            return !string.IsNullOrEmpty(parent)
                && File.Exists(Path.Combine(parent, "manifest.json"));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }
}
