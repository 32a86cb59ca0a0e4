/*
 * License client. POST {apiUrl}/validate with {"key","hwid"} and X-Signature, the lower-case hex
 * HMAC-SHA256 of the body under the signing secret; the answer is believed only when its own
 * X-Signature matches its body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ShieldwallReflect.License;

/// <summary>
/// Configure must run before Validate, because the request URL and the HMAC key both come from the
/// static fields it sets. Validate signs the JSON body, sends it synchronously, and checks the
/// answer's signature before parsing it. Each failure becomes a LicenseException carrying a reason
/// code: network_error, bad_signature, bad_response, or the server's own reason for a refusal. The
/// key is taken from the command line, then an environment variable, then a file beside the
/// executable, in that order.
/// </summary>
public static class WaveLicense
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static string _apiUrl = "";
    private static byte[] _secret = Array.Empty<byte>();

    private static string KeyFile => Path.Combine(AppContext.BaseDirectory, "license.key");

    public static void Configure(string apiUrl, string signingSecret)
    {
        // Trailing slashes are dropped so that appending "/validate" never produces a double
        // slash: a base ending in "/api/" becomes one ending in "/api".
        _apiUrl = apiUrl.Trim().TrimEnd('/');
        _secret = Encoding.UTF8.GetBytes(signingSecret);
    }

    public static string NormalizeKey(string key) => key.Trim().ToUpperInvariant();

    public static string ResolveKeyOrEmpty(string? cliKey)
    {
        // The first non-blank of the command-line key and WAVELICENSE_KEY wins; the file is read
        // only when both are blank.
        var key = new[] { cliKey, Environment.GetEnvironmentVariable("WAVELICENSE_KEY") }.FirstOrDefault(k => !string.IsNullOrWhiteSpace(k))
            ?? (File.Exists(KeyFile) ? File.ReadAllText(KeyFile) : null);
        // Trimming and upper-casing give a lower-case key, or one saved with a trailing newline,
        // the same normalized form.
        return string.IsNullOrWhiteSpace(key) ? "" : NormalizeKey(key);
    }

    public static void SaveKey(string key) => File.WriteAllText(KeyFile, key);

    public static LicenseInfo Validate(string key)
    {
        // The hardware ID is recomputed on every call. The same byte array is both signed and
        // sent, so the signature covers exactly the transmitted bytes.
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { key, hwid = Hwid.Get() }));
        byte[] answer;
        string? signature;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl + "/validate") { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new("application/json");
            request.Headers.Add("X-Signature", Sign(body));
            // The call blocks for at most the client's 10-second timeout. The status code is not
            // checked, so an error response is judged by its signature and body like any other.
            using var response = Http.Send(request);
            using var stream = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(stream);
            answer = stream.ToArray();
            signature = response.Headers.TryGetValues("X-Signature", out var values) ? values.FirstOrDefault() : null;
        }
        catch (Exception ex)
        {
            throw new LicenseException("The license server could not be reached: " + ex.Message, "network_error");
        }

        // The received signature is trimmed and lower-cased to match Sign's format before
        // comparing. FixedTimeEquals takes the same time wherever the bytes differ, and it returns
        // false when the lengths differ.
        if (signature is null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature.Trim().ToLowerInvariant()), Encoding.ASCII.GetBytes(Sign(answer))))
            throw new LicenseException("The license server's answer is not correctly signed.", "bad_signature");

        string reason, product, expiresAt, message;
        bool valid;
        try
        {
            using var doc = JsonDocument.Parse(answer);
            var root = doc.RootElement;
            string Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            // A missing or non-boolean "valid" throws inside the try and becomes bad_response; the
            // other fields fall back to empty strings.
            valid = root.GetProperty("valid").GetBoolean();
            (reason, product, expiresAt, message) = (Text("reason"), Text("product"), Text("expiresAt"), Text("message"));
        }
        catch (Exception)
        {
            throw new LicenseException("The license server's answer could not be read.", "bad_response");
        }
        if (!valid) throw new LicenseException(message.Length > 0 ? message : "License refused.", reason);
        // An empty expiresAt is what marks a license as lifetime.
        return new LicenseInfo(reason, product, expiresAt, expiresAt.Length == 0);
    }

    private static string Sign(byte[] data) => Convert.ToHexStringLower(HMACSHA256.HashData(_secret, data));
}
