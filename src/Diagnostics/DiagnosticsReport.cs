/*
 * --diagnose: prints the globals, the team class with its super chain and properties, every
 * instance, and the scan's verdict. It writes nothing to the game.
 */
using System.Collections.Generic;
using System.Linq;
using ShieldwallReflect.Config;
using ShieldwallReflect.Unreal;
using Ui = ShieldwallReflect.Cli.Ui;

namespace ShieldwallReflect.Diagnostics;

/// <summary>
/// Prints a read-only report in four sections and stops after the second when the team class is not
/// found. The object list is read from the game once and reused for the class lookup, the instance
/// table and the final scan, so every section describes the same snapshot of the object array.
/// Property values are read from memory as each row is formatted. A scan failure is printed as an
/// error instead of ending the run.
/// </summary>
public sealed class DiagnosticsReport(ReflectSession session, ReflectConfig config)
{
    public void Run()
    {
        Ui.Section("Globals");
        Ui.KeyValue("GUObjectArray", $"0x{(ulong)session.GObjects:X}", 16);
        Ui.KeyValue("FNamePool", $"0x{(ulong)session.GNames:X}", 16);
        Ui.KeyValue("Objects", session.ObjectCount.ToString(), 16);

        Ui.Section("Team class " + config.TeamClass);
        var objects = session.Objects();
        var teamClass = session.FindTeamClass(objects);
        if (teamClass == 0)
        {
            Ui.Warn($"Class '{config.TeamClass}' not found among {objects.Count} objects.");
            Ui.Hint("Load a battle, then run --diagnose again; check teamClass in the config file.");
            return;
        }
        var chain = new List<string>();
        // Follows Super pointers until a null one, so the chain starts with the class itself and
        // ends with its root.
        for (var s = teamClass; s != 0; s = session.Super(s)) chain.Add(ClassName(s));
        Ui.KeyValue("Address", $"0x{(ulong)teamClass:X}", 16);
        Ui.KeyValue("Super chain", string.Join(" → ", chain), 16);
        Ui.Line("");
        var properties = session.Properties(teamClass);
        Ui.Table(new[] { "Property", "Type", "Offset", "Size", "ArrayDim", "Declared in" },
            properties.Select(p => new[] { p.Name, p.TypeName, $"0x{p.Offset:X}", p.ElementSize.ToString(), p.ArrayDim.ToString(), ClassName(p.DeclaringClass) }).ToList(), -1);

        var instances = session.Instances(objects, teamClass);
        // Columns keep the config order. A configured name with no matching property is silently
        // dropped here, whereas Scan throws for it.
        var columns = config.Columns.SelectMany(n => properties.Where(p => p.Name == n)).ToList();
        Ui.Section($"Instances ({instances.Count})");
        Ui.Table(new[] { "Index", "Address", "Name", "Flags" }.Concat(columns.Select(c => c.Name)).ToList(),
            instances.Select(o => new[] { o.Entry.Index.ToString(), $"0x{(ulong)o.Entry.Address:X}", session.NameOf(o.Header), $"0x{o.Header.Flags:X}" }
                .Concat(columns.Select(c => session.FormatValue(o.Entry.Address, c))).ToArray()).ToList(), -1);

        Ui.Section("Verdict");
        try
        {
            // Scan repeats the class and property lookup on the same object list and applies all
            // of its checks. Its exception message therefore states which check failed.
            var scan = session.Scan(objects);
            Ui.Success($"Player team: {scan.PlayerReadout.Name}, {config.ValueProperty} = {scan.PlayerReadout.CurrentValue}.");
        }
        catch (ReflectException ex)
        {
            Ui.Error(ex.Message, ex.Hint);
        }
    }

    /// <summary>
    /// Names whatever object lies at the address (here the class and its supers) by reading that
    /// object's header.
    /// </summary>
    private string ClassName(nint address) => session.NameOf(session.Header(address));
}
