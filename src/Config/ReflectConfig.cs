/*
 * config.json: where the game's globals lie and which class and properties hold the teams. Keys
 * are the property names in camelCase; comments and trailing commas are allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ShieldwallReflect.Config;

/// <summary>
/// Reads a JSON file into an immutable settings object. Each required key goes through local
/// helpers that check its presence and JSON kind, and they throw a ConfigException naming the key.
/// The object is built only after every key has passed those checks. expectedGameVersion is the
/// only optional key, and the two offsets accept either a JSON number or a hex or decimal string. A
/// last check rejects a range whose minimum exceeds its maximum.
/// </summary>
public sealed class ReflectConfig
{
    public string ProcessName { get; private init; } = "";
    public string ExpectedGameVersion { get; private init; } = "";
    public long GObjectsOffset { get; private init; }
    public long GNamesOffset { get; private init; }
    public string TeamClass { get; private init; } = "";
    public string PlayerProperty { get; private init; } = "";
    public string ValueProperty { get; private init; } = "";
    public int ValueMin { get; private init; }
    public int ValueMax { get; private init; }
    public IReadOnlyList<string> Columns { get; private init; } = Array.Empty<string>();

    public static ReflectConfig Load(string path)
    {
        // Checking first gives a missing file its own message; read errors after this point are
        // caught below.
        if (!File.Exists(path)) throw new ConfigException("Config file not found.");
        JsonDocument doc;
        try
        {
            // The whole file is read and parsed at once. JSON, I/O and access errors become
            // ConfigException, so callers handle a single exception type for a bad file.
            doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new ConfigException("Config file is not valid JSON: " + ex.Message);
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new ConfigException("Config file must hold a JSON object.");
            // Get reports a missing key and a wrong kind separately, with the kind name in lower
            // case, e.g. "Key 'valueMin' must be a number."
            JsonElement Get(string key, JsonValueKind kind) => !root.TryGetProperty(key, out var v) ? throw new ConfigException($"Missing key '{key}'.")
                : v.ValueKind == kind ? v : throw new ConfigException($"Key '{key}' must be a {kind.ToString().ToLowerInvariant()}.");
            string Text(string key) => Get(key, JsonValueKind.String).GetString()!;
            // A fractional or out-of-range number fails TryGetInt32 and is rejected, for example
            // 1.5 or 3000000000.
            int Int(string key) => Get(key, JsonValueKind.Number).TryGetInt32(out var n) ? n : throw new ConfigException($"Key '{key}' must be a 32-bit integer.");
            long Offset(string key)
            {
                // A plain JSON number is taken first. Anything else goes through Text, which
                // demands a string, so a boolean, or a number too large for a long, fails with the
                // "must be a string" message.
                if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
                var s = Text(key).Trim();
                // "0x1F" parses as hex 31. Without the prefix the string is read as decimal, so
                // "1F" is rejected.
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(s[2..], NumberStyles.HexNumber, null, out n)) return n;
                return long.TryParse(s, out n) ? n : throw new ConfigException($"Key '{key}' must be a hex string such as \"0x6A1B2C8\" or a number.");
            }
            var config = new ReflectConfig
            {
                ProcessName = Text("processName"),
                ExpectedGameVersion = root.TryGetProperty("expectedGameVersion", out _) ? Text("expectedGameVersion") : "",
                GObjectsOffset = Offset("gObjectsOffset"),
                GNamesOffset = Offset("gNamesOffset"),
                TeamClass = Text("teamClass"),
                PlayerProperty = Text("playerProperty"),
                ValueProperty = Text("valueProperty"),
                ValueMin = Int("valueMin"),
                ValueMax = Int("valueMax"),
                Columns = Get("columns", JsonValueKind.Array).EnumerateArray()
                    .Select(c => c.ValueKind == JsonValueKind.String ? c.GetString()! : throw new ConfigException("Key 'columns' must list property names as strings.")).ToList(),
            };
            // Equal bounds pass, which leaves exactly one allowed value.
            if (config.ValueMin > config.ValueMax) throw new ConfigException($"valueMin ({config.ValueMin}) is greater than valueMax ({config.ValueMax}).");
            return config;
        }
    }
}

public sealed class ConfigException(string message) : Exception(message);
