/*
 * An attached game: finds the team class, its properties and its instances through GUObjectArray,
 * FNamePool and the FProperty chains, and writes the player team's value with a read-back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using ShieldwallReflect.Config;

namespace ShieldwallReflect.Unreal;

/// <summary>
/// Sessions are created only by Attach. It finds the process by name, computes both global
/// addresses as the module base plus a configured offset, and keeps the session only if a sanity
/// check passes. Callers read the object array once with Objects and pass that list to
/// FindTeamClass, Instances and Scan, so all three work on one snapshot. Scan produces the
/// ScanResult that SetValue and ReapplyValue require. Decoded names are cached by index for the
/// whole session and never re-read.
/// </summary>
public sealed class ReflectSession : IDisposable
{
    // UE5, 64-bit.
    private const int NamePoolBlocks = 0x10;
    /// <summary>
    /// The object array is a table of chunk pointers. Each chunk holds 65536 items of 24 bytes, and
    /// the count and capacity sit at fixed offsets after the table pointer.
    /// </summary>
    private const int ObjObjects = 0x10, ArrayMaxElements = 0x10, ArrayNumElements = 0x14, ChunkItems = 65536, ItemSize = 24, ItemFlags = 0x08;
    private const int ObjectFlags = 0x08, ObjectIndex = 0x0C, ObjectClass = 0x10, ObjectName = 0x18, ObjectOuter = 0x20, ObjectHeaderSize = 0x28;
    private const int StructSuper = 0x40, StructChildProperties = 0x50;
    private const int FieldClass = 0x08, FieldNext = 0x20, FieldName = 0x28, PropertyArrayDim = 0x38, PropertyElementSize = 0x3C, PropertyOffset = 0x4C;
    private const int RfClassDefaultObject = 0x10, RfArchetypeObject = 0x20;

    private readonly ReflectConfig _config;
    /// <summary>
    /// Maps a name-pool index to its decoded string; entries are never removed.
    /// </summary>
    private readonly Dictionary<int, string> _names = new();

    public Memory Memory { get; }
    public nint GObjects { get; }
    public nint GNames { get; }
    public int ObjectCount => Memory.Read<int>(GObjects + ObjObjects + ArrayNumElements);

    private ReflectSession(Memory memory, ReflectConfig config)
    {
        Memory = memory;
        _config = config;
        // The offsets are relative to the main module base, so they still hold when the module
        // loads at a different address.
        GObjects = memory.Info.ModuleBase + (nint)config.GObjectsOffset;
        GNames = memory.Info.ModuleBase + (nint)config.GNamesOffset;
    }

    public static ReflectSession Attach(ReflectConfig config)
    {
        var process = Process.GetProcessesByName(config.ProcessName).FirstOrDefault()
            ?? throw new ReflectException($"{config.ProcessName}.exe is not running.", "Start the game and load a battle first, then run the tool again.");
        var session = new ReflectSession(Memory.Open(process), config);
        bool valid;
        try
        {
            // Index 0 must decode to "None", and the object count must lie between 1 and the
            // array's capacity. A read failure at either global counts as a mismatch, so wrong
            // offsets produce the hint below rather than a raw read error.
            valid = session.Name(0) == "None" && session.ObjectCount is var count && count >= 1
                && count <= session.Memory.Read<int>(session.GObjects + ObjObjects + ArrayMaxElements);
        }
        catch (ReflectException)
        {
            valid = false;
        }
        if (valid) return session;
        // Disposing before the throw releases the process handle that Memory.Open acquired.
        session.Dispose();
        throw new ReflectException("GUObjectArray and FNamePool were not found at the configured offsets.",
            "Check gObjectsOffset and gNamesOffset in the config file: they fit one game build only"
            + (config.ExpectedGameVersion.Length > 0 ? $" (expectedGameVersion {config.ExpectedGameVersion})." : "; see expectedGameVersion."));
    }

    public bool IsProcessAlive() => Memory.IsAlive();

    public void Dispose() => Memory.Dispose();

    public string Name(int index)
    {
        if (_names.TryGetValue(index, out var cached)) return cached;
        // The index splits into a block number (the high 16 bits) and an offset in 2-byte units.
        // Index 0x2000A reads the block pointer at GNames + 0x10 + 16 and then the entry 20 bytes
        // into that block.
        var entry = Memory.Ptr(GNames + NamePoolBlocks + 8 * (index >> 16)) + 2 * (index & 0xFFFF);
        var header = Memory.Read<ushort>(entry);
        // Bit 0 of the header marks UTF-16 text, and the bits from 6 up give the length in
        // characters, so the byte count doubles for wide names. Header 0x0140 means 5 Latin-1
        // bytes.
        var wide = (header & 1) != 0;
        var bytes = Memory.Read(entry + 2, (header >> 6) * (wide ? 2 : 1));
        return _names[index] = wide ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
    }

    /// <summary>
    /// A nonzero number is appended one lower after an underscore: number 3 on name "Team" gives
    /// "Team_2". Number 0 adds nothing.
    /// </summary>
    public string NameOf(UObjectHeader header) => Name(header.NameIndex) + (header.NameNumber == 0 ? "" : "_" + (header.NameNumber - 1));

    public UObjectHeader Header(nint address)
    {
        var b = Memory.Read(address, ObjectHeaderSize);
        // One 40-byte read fetches the whole header, and the fields are cut from that buffer at
        // their offsets instead of being read one by one.
        return new UObjectHeader(BitConverter.ToInt32(b, ObjectFlags), BitConverter.ToInt32(b, ObjectIndex), (nint)BitConverter.ToInt64(b, ObjectClass),
            BitConverter.ToInt32(b, ObjectName), BitConverter.ToInt32(b, ObjectName + 4), (nint)BitConverter.ToInt64(b, ObjectOuter));
    }

    /// <summary>
    /// Reads a single item freshly from the game: the chunk table, then the chunk pointer, then the
    /// item at index % 65536. Write uses this to compare against the scanned entry.
    /// </summary>
    public ObjectEntry Entry(int index) =>
        Item(index, Memory.Read(Memory.Ptr(Memory.Ptr(GObjects + ObjObjects) + 8 * (index / ChunkItems)) + ItemSize * (index % ChunkItems), ItemSize), 0);

    private static ObjectEntry Item(int index, byte[] items, int at) => new(index, (nint)BitConverter.ToInt64(items, at), BitConverter.ToInt32(items, at + ItemFlags));

    public List<(ObjectEntry Entry, UObjectHeader Header)> Objects()
    {
        var objects = new List<(ObjectEntry, UObjectHeader)>();
        var chunks = Memory.Ptr(GObjects + ObjObjects);
        // Each chunk is fetched in one read, and the last one is cut to the remaining count: 70000
        // objects read 65536 items, then 4464.
        for (int first = 0, count = ObjectCount; first < count; first += ChunkItems)
        {
            var items = Memory.Read(Memory.Ptr(chunks + 8 * (first / ChunkItems)), ItemSize * Math.Min(ChunkItems, count - first));
            for (var at = 0; at < items.Length; at += ItemSize)
                if (Item(first + at / ItemSize, items, at) is { Address: not 0 } entry) objects.Add((entry, Header(entry.Address)));
        }
        return objects;
    }

    public nint FindTeamClass(List<(ObjectEntry Entry, UObjectHeader Header)> objects) => objects
        .FirstOrDefault(o => NameOf(o.Header) == _config.TeamClass && o.Header.ClassAddress != 0 && NameOf(Header(o.Header.ClassAddress)).EndsWith("Class")).Entry.Address;

    public nint Super(nint structAddress) => Memory.Ptr(structAddress + StructSuper);

    public List<PropertyInfo> Properties(nint teamClass)
    {
        var properties = new List<PropertyInfo>();
        for (var owner = teamClass; owner != 0; owner = Super(owner))
            for (var field = Memory.Ptr(owner + StructChildProperties); field != 0; field = Memory.Ptr(field + FieldNext))
                properties.Add(new PropertyInfo(Name(Memory.Read<int>(field + FieldName)), Name(Memory.Read<int>(Memory.Ptr(field + FieldClass))),
                    Memory.Read<int>(field + PropertyOffset), Memory.Read<int>(field + PropertyElementSize), Memory.Read<int>(field + PropertyArrayDim), owner));
        return properties;
    }

    public List<(ObjectEntry Entry, UObjectHeader Header)> Instances(List<(ObjectEntry Entry, UObjectHeader Header)> objects, nint teamClass) =>
        objects.Where(o => o.Header.ClassAddress == teamClass && (o.Header.Flags & (RfClassDefaultObject | RfArchetypeObject)) == 0).ToList();

    /// <summary>
    /// Only these four types are read; any other type is shown by its type name. Bool and byte
    /// properties both show one raw byte at the offset.
    /// </summary>
    public string FormatValue(nint instance, PropertyInfo property) => property.TypeName switch
    {
        "IntProperty" => Memory.Read<int>(instance + property.Offset).ToString(CultureInfo.InvariantCulture),
        "FloatProperty" => Memory.Read<float>(instance + property.Offset).ToString(CultureInfo.InvariantCulture),
        "BoolProperty" or "ByteProperty" => Memory.Read<byte>(instance + property.Offset).ToString(CultureInfo.InvariantCulture),
        _ => property.TypeName,
    };

    public ScanResult Scan() => Scan(Objects());

    public ScanResult Scan(List<(ObjectEntry Entry, UObjectHeader Header)> objects)
    {
        var teamClass = FindTeamClass(objects);
        if (teamClass == 0)
            throw new ReflectException($"Team class '{_config.TeamClass}' was not found.", "Load a battle, then re-scan; if it persists, check teamClass in the config file.");
        var properties = Properties(teamClass);
        // A missing name yields a default value that fails the pattern, and that failure turns
        // into the exception.
        PropertyInfo Find(string name) => properties.FirstOrDefault(p => p.Name == name) is { Name: not null } p ? p
            : throw new ReflectException($"Property '{name}' was not found on {_config.TeamClass}.", "Check the property names in the config file (run --diagnose to list them).");
        var valueProperty = Find(_config.ValueProperty);
        // Write stores exactly 4 bytes, so the value property must be a 4-byte IntProperty.
        // Rejecting anything else here stops the scan before a write could use the wrong width.
        if (valueProperty.TypeName != "IntProperty" || valueProperty.ElementSize != 4)
            throw new ReflectException($"'{valueProperty.Name}' is a {valueProperty.TypeName} of size {valueProperty.ElementSize}, not a 4-byte IntProperty.", "Check valueProperty in the config file.");
        var playerProperty = Find(_config.PlayerProperty);
        var columns = _config.Columns.Select(Find).ToList();

        var instances = Instances(objects, teamClass);
        if (instances.Count == 0)
            throw new ReflectException($"No {_config.TeamClass} instances were found.", "Load a battle, then re-scan.");
        // A team counts as the player when any byte of its player property is nonzero, whatever
        // that property's type or size.
        var teams = instances.Select(o => new TeamReadout(NameOf(o.Header), Memory.Read(o.Entry.Address + playerProperty.Offset, playerProperty.ElementSize).Any(b => b != 0),
            columns.Select(c => new ColumnValue(c.Name, FormatValue(o.Entry.Address, c))).ToList(), Memory.Read<int>(o.Entry.Address + valueProperty.Offset))).ToList();
        var players = teams.Count(t => t.IsPlayer);
        // No player team and several player teams both fail, so a write never targets an ambiguous
        // team.
        if (players != 1)
            throw new ReflectException($"Expected exactly one player team, found {players}.", "Wait until the battle has loaded, then re-scan; check playerProperty in the config file.");
        var player = teams.FindIndex(t => t.IsPlayer);
        // teams and instances are built in the same order, so the index found in teams picks the
        // matching object entry.
        return new ScanResult(instances.Select(o => o.Entry).ToList(), teams, teams[player], instances[player].Entry, valueProperty);
    }

    public WriteOutcome SetValue(ScanResult scan, int value) => Write(scan, value, retryable: false);

    public WriteOutcome ReapplyValue(ScanResult scan, int value) => Write(scan, value, retryable: true);

    private WriteOutcome Write(ScanResult scan, int value, bool retryable)
    {
        // This outcome is never retryable, because no later write can reach an exited process.
        WriteOutcome Gone() => new(false, 0, 0, $"The game process (PID {Memory.Info.Pid}) is no longer running.", "Restart the tool once the game is running again.", false);
        if (!IsProcessAlive()) return Gone();
        try
        {
            // Re-reading the entry at the scanned index and comparing it with the scanned entry
            // catches a slot that has been reused since the scan.
            if (Entry(scan.Player.Index) != scan.Player)
                return new WriteOutcome(false, 0, 0, "The player team object has been replaced since the scan.", "Re-scan, then try again.", false);
            var address = scan.Player.Address + scan.ValueProperty.Offset;
            var previous = Memory.Read<int>(address);
            Memory.Write(address, value);
            var readBack = Memory.Read<int>(address);
            // A read-back that differs from the written value means something in the game changed
            // it. Only ReapplyValue marks that outcome as retryable.
            return readBack == value
                ? new WriteOutcome(true, previous, readBack, "", null, false)
                : new WriteOutcome(false, previous, readBack, $"Wrote {value} but read back {readBack}.", "The game reset the value; use lock mode to keep it.", retryable);
        }
        catch (ReflectException ex)
        {
            // A read or write failure is reported as Gone when the process has exited in the
            // meantime; otherwise it carries the failure's message.
            return IsProcessAlive() ? new WriteOutcome(false, 0, 0, ex.Message, "Re-scan, then try again.", false) : Gone();
        }
    }
}
