/*
 * license.json next to the executable. No file leaves the check off; a file that cannot be read or
 * parsed keeps it on with nothing configured, so the gate stops instead of passing.
 */
using System.IO;
using System.Text.Json;

namespace ShieldwallReflect.License;

public sealed class LicenseSettings
{
    public bool FileFound { get; private init; }
    public bool Enabled { get; private init; }
    public string ApiUrl { get; private init; } = "";
    public string SigningSecret { get; private init; } = "";
    public bool AllowOffline { get; private init; }
    public string UpdateUrl { get; private init; } = "";
    public bool EnabledButUnconfigured => Enabled && (string.IsNullOrWhiteSpace(ApiUrl) || string.IsNullOrWhiteSpace(SigningSecret));

    public static LicenseSettings Load(string path)
    {
        if (!File.Exists(path)) return new LicenseSettings();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = doc.RootElement;
            bool Flag(string name) => root.TryGetProperty(name, out var v) && v.GetBoolean();
            string Text(string name) => root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
            return new LicenseSettings
            {
                FileFound = true, Enabled = Flag("enabled"), ApiUrl = Text("apiUrl"), SigningSecret = Text("signingSecret"),
                AllowOffline = Flag("allowOffline"), UpdateUrl = Text("updateUrl"),
            };
        }
        catch
        {
            return new LicenseSettings { FileFound = true, Enabled = true };
        }
    }
}
