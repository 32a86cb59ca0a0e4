/*
 * Checks for a newer release. It fetches a small JSON descriptor with a three-second limit and,
 * when its "version" compares greater than the running version, prints the new version, notes and
 * download link. Versions are reduced to numeric parts and compared part by part. Every failure
 * along the way ends the check without output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace ShieldwallReflect.Update
{
    /// <summary>
    /// Non-blocking update check: fetches a small JSON descriptor and, if a
    /// newer version exists, nudges the user to download it. Any failure —
    /// offline, timeout, malformed descriptor — is swallowed silently.
    /// </summary>
    public static class UpdateCheck
    {
        // Own client with a tight timeout.
        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(3),
        })
        {
            // Caps the whole request, including the body read, on top of the connect timeout.
            Timeout = TimeSpan.FromSeconds(3),
        };

        /// <param name="updateUrl">URL of the JSON descriptor (empty/null = disabled).</param>
        /// <param name="currentVersion">The running version, shown next to the new one.</param>
        public static void Run(string? updateUrl, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(updateUrl)) return;
            // Only URLs starting with "http" (which covers https) are fetched; anything else
            // silently disables the check.
            if (!updateUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, updateUrl);
                request.Headers.TryAddWithoutValidation("User-Agent", "ShieldwallReflect/" + currentVersion);
                // ResponseContentRead buffers the whole body before Send returns, so the reads
                // below stay within the timeout.
                using var response = Http.Send(request, HttpCompletionOption.ResponseContentRead);
                if (!response.IsSuccessStatusCode) return;

                using var reader = new StreamReader(response.Content.ReadAsStream());
                using var doc = JsonDocument.Parse(reader.ReadToEnd());
                var root = doc.RootElement;

                var latest = Str(root, "version");
                // A missing, non-string or empty "version" means no notice, as does an equal or
                // older one.
                if (latest.Length == 0 || !IsNewer(latest, currentVersion)) return;

                var url = Str(root, "url");
                var notes = Str(root, "notes");

                Cli.Ui.Line("");
                Cli.Ui.Warn($"Update available: {currentVersion}  ->  {latest}");
                if (notes.Length > 0) Cli.Ui.KeyValue("What's new", notes, 16);
                if (url.Length > 0) Cli.Ui.KeyValue("Download", url, 16);
                Cli.Ui.Hint("Your license key keeps working - just replace the .exe.");
                Cli.Ui.Line("");
            }
            catch
            {
                // No network, bad descriptor, timeout — an update check must
                // never affect the tool or print noise on every offline start.
            }
        }

        /// <summary>True when <paramref name="candidate"/> is greater than <paramref name="current"/>. Leading "v" ignored; pre-release suffixes (-beta) ignored for the comparison.</summary>
        internal static bool IsNewer(string candidate, string current)
        {
            var a = Parse(candidate);
            var b = Parse(current);
            var len = Math.Max(a.Length, b.Length);
            // Missing parts count as 0: "1.2" against "1.2.0" is equal and gives false, while
            // "1.10" against "1.9" compares 10 with 9 and gives true.
            for (int i = 0; i < len; i++)
            {
                var x = i < a.Length ? a[i] : 0;
                var y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static int[] Parse(string version)
        {
            // Example: " v1.3.0-beta " becomes "1.3.0" and then [1, 3, 0]; a non-numeric part
            // becomes 0.
            var core = version.Trim().TrimStart('v', 'V');
            var cut = core.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) core = core.Substring(0, cut);
            return core.Split('.')
                .Select(part => int.TryParse(part, out var n) ? n : 0)
                .ToArray();
        }

        /// <summary>
        /// Returns the trimmed string, or "" when the property is missing, is not a JSON string or
        /// is null.
        /// </summary>
        private static string Str(JsonElement root, string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim()
                : "";
    }
}
