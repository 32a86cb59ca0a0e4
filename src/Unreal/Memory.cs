/*
 * Reads and writes the game process through kernel32. A failed read or write throws
 * ReflectException with the address in its message.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ShieldwallReflect.Unreal;

/// <summary>
/// Holds one opened process handle and its Process object, both released by Dispose, and exposes
/// raw reads and 4-byte writes by address. Open asks for operation, read, write and limited-query
/// access together, then records the main module's base, size and file version. Any failure there,
/// including a zero handle, closes the handle and becomes one ReflectException hinting at
/// administrator rights. Typed reads go through the byte read, so a short or failed read throws
/// instead of returning partial data.
/// </summary>
public sealed class Memory : IDisposable
{
    public sealed record ProcessInfo(string ProcessName, int Pid, nint ModuleBase, int ModuleSize, string GameVersion);

    private const int VmOperation = 0x0008, VmRead = 0x0010, VmWrite = 0x0020, QueryLimitedInformation = 0x1000;

    private readonly Process _process;
    private readonly nint _handle;

    public ProcessInfo Info { get; }

    private Memory(Process process, nint handle, ProcessInfo info) { _process = process; _handle = handle; Info = info; }

    public static Memory Open(Process process)
    {
        var handle = OpenProcess(VmOperation | VmRead | VmWrite | QueryLimitedInformation, false, process.Id);
        try
        {
            // Throwing here sends a zero handle through the same cleanup and message as a failure
            // to read the main module.
            if (handle == 0) throw new InvalidOperationException();
            var module = process.MainModule!;
            var version = module.FileVersionInfo.FileVersion;
            return new Memory(process, handle, new ProcessInfo(process.ProcessName, process.Id, module.BaseAddress, module.ModuleMemorySize,
                string.IsNullOrWhiteSpace(version) ? "unknown" : version));
        }
        catch (Exception)
        {
            // The handle is closed before the new exception is thrown. The Process itself is not
            // disposed here; it stays with the caller.
            if (handle != 0) CloseHandle(handle);
            throw new ReflectException($"Could not open {process.ProcessName}.exe (PID {process.Id}) for reading and writing.",
                "Run the tool as administrator.");
        }
    }

    public bool IsAlive()
    {
        // Refresh discards cached process state before HasExited is read.
        _process.Refresh();
        return !_process.HasExited;
    }

    public byte[] Read(nint address, int size)
    {
        var buffer = new byte[size];
        // A partial read counts as a failure, so callers never see a buffer whose tail was not
        // filled.
        if (!ReadProcessMemory(_handle, address, buffer, size, out var read) || read != size)
            throw new ReflectException($"Could not read {size} byte(s) at 0x{(ulong)address:X}.");
        return buffer;
    }

    /// <summary>
    /// Reads exactly the unmanaged size of T and reinterprets those bytes in host byte order. Ptr
    /// relies on this to read a pointer of the tool's own pointer size.
    /// </summary>
    public T Read<T>(nint address) where T : unmanaged => MemoryMarshal.Read<T>(Read(address, Marshal.SizeOf<T>()));

    public nint Ptr(nint address) => Read<nint>(address);

    public void Write(nint address, int value)
    {
        // Only 4-byte integers are written, in the host byte order that BitConverter produces.
        if (!WriteProcessMemory(_handle, address, BitConverter.GetBytes(value), sizeof(int), out var written) || written != sizeof(int))
            throw new ReflectException($"Could not write at 0x{(ulong)address:X}.");
    }

    public void Dispose()
    {
        CloseHandle(_handle);
        _process.Dispose();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(int access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, nint size, out nint read);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(nint process, nint address, byte[] buffer, nint size, out nint written);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
