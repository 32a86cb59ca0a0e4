/*
 * Tests the license helpers: how settings files map to flags, the order in which a key is looked
 * up, and the reasons Validate reports against a local Python stub server. The stub is started on
 * a free port with a fixed secret and then killed to produce a network failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ShieldwallReflect.License;
using Xunit;

namespace ShieldwallReflect.Tests;

public class LicenseTests
{
    /// <summary>
    /// An unreadable file counts as enabled but unconfigured, as does enabled with no secret, so a
    /// broken file cannot switch the check off.
    /// </summary>
    [Theory]
    [InlineData(null, false, false, false)]
    [InlineData("""{ "enabled": false, }""", true, false, false)]
    [InlineData("""{ "enabled": true, "apiUrl": "http://x" /* no secret */ }""", true, true, true)]
    [InlineData("{ enabled", true, true, true)]
    public void SettingsLoadNeverSwitchesTheCheckOffByAccident(string? text, bool found, bool enabled, bool unconfigured)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        if (text is not null) File.WriteAllText(path, text);
        var settings = LicenseSettings.Load(path);
        File.Delete(path);
        Assert.Equal((found, enabled, unconfigured), (settings.FileFound, settings.Enabled, settings.EnabledButUnconfigured));
    }

    [Fact]
    public void KeyComesFromArgumentThenEnvironmentThenFile()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "license.key");
        // Writes license.key beside the executable, padded with spaces and a newline, to show that
        // keys are trimmed.
        WaveLicense.SaveKey("  file-key \n");
        try
        {
            Environment.SetEnvironmentVariable("WAVELICENSE_KEY", " env-key ");
            // A non-blank argument wins and comes back trimmed and uppercased; a whitespace-only
            // argument falls through to the environment variable.
            Assert.Equal("CLI-KEY", WaveLicense.ResolveKeyOrEmpty(" cli-key"));
            Assert.Equal("ENV-KEY", WaveLicense.ResolveKeyOrEmpty("  "));
            Environment.SetEnvironmentVariable("WAVELICENSE_KEY", null);
            Assert.Equal("FILE-KEY", WaveLicense.ResolveKeyOrEmpty(null));
            File.Delete(file);
            // With no argument, variable or file, the result is an empty string rather than null.
            Assert.Equal("", WaveLicense.ResolveKeyOrEmpty(null));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ValidateReportsRefusalBadSignatureAndNetworkError()
    {
        var port = FreePort();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "license_server.py"))) root = Path.GetDirectoryName(root)!;
        using var server = Process.Start("python3", $"{root}/stubs/license_server.py {port} secret");
        try
        {
            // Polls for up to ten seconds, 100 tries of 100 ms, before the requests go out.
            for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
            string Reason(string secret)
            {
                WaveLicense.Configure($"http://127.0.0.1:{port}/", secret);
                return Assert.Throws<LicenseException>(() => WaveLicense.Validate("KEY")).Reason;
            }
            // With the matching secret the server's refusal of KEY arrives intact; a different
            // secret makes the reply fail as bad_signature.
            Assert.Equal("unknown_key", Reason("secret"));
            Assert.Equal("bad_signature", Reason("other"));
            server.Kill();
            server.WaitForExit();
            Assert.Equal("network_error", Reason("secret"));
        }
        finally { if (!server.HasExited) server.Kill(); }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is released at once so the stub can
    /// take it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; }
    }
}
