/*
 * Hardware ID: the SHA-1 of "os|arch|machineId", where the machine ID is Windows' MachineGuid or
 * /etc/machine-id, and "unknown" when neither can be read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ShieldwallReflect.License;

/// <summary>
/// Hashes three machine facts into one identifier, so the same OS name, architecture and machine ID
/// give the same 40-character lower-case hex string. Debug returns the inputs alongside the hash,
/// and Get keeps only the hash.
/// </summary>
public static class Hwid
{
    public static string Get() => Debug().Hwid;

    public static (string Os, string Arch, string MachineId, string Hwid) Debug()
    {
        // Platforms other than Windows and Linux use the full OS description, so their hash
        // changes whenever that text changes.
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : RuntimeInformation.OSDescription;
        var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        var machineId = MachineId();
        return (os, arch, machineId, Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes($"{os}|{arch}|{machineId}"))));
    }

    private static string MachineId()
    {
        try
        {
            var id = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.ReadAllText("/etc/machine-id");
            // Trimming removes surrounding whitespace, such as the newline at the end of
            // /etc/machine-id, so it does not alter the hash.
            return string.IsNullOrWhiteSpace(id) ? "unknown" : id.Trim();
        }
        catch
        {
            return "unknown";
        }
    }
}
