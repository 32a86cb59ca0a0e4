/*
 * Parses the options that PrintUsage lists. Any other argument, a missing value or a value that is
 * not an integer throws ReflectException with a hint at --help.
 */
using System;
using System.IO;

namespace ShieldwallReflect.Cli;

/// <summary>
/// Turns the argument array into flags and values in one left-to-right pass. An option that takes a
/// value consumes the next argument by advancing the shared loop index. A repeated option
/// overwrites its earlier value. When an option is absent, its default holds: a 500 ms interval,
/// and config.json beside the executable.
/// </summary>
public sealed class CommandLine
{
    public bool ShowHelp { get; private set; }
    public bool ShowHwid { get; private set; }
    public bool Diagnose { get; private set; }
    public int? SetValue { get; private set; }
    public bool Lock { get; private set; }
    public int? LockValue { get; private set; }
    public int IntervalMs { get; private set; } = 500;
    public string ConfigPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "config.json");
    public string? Key { get; private set; }

    public static CommandLine Parse(string[] args)
    {
        var cli = new CommandLine();
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Value advances i so the loop skips the consumed argument. At the end of args it
            // throws instead, so "--key" given last fails rather than reading past the array.
            string Value() => i + 1 < args.Length ? args[++i] : throw Bad($"Missing value for {arg}.");
            // Number goes through Value, so "--set abc" consumes "abc" and then rejects it. A
            // value such as "-5" parses, because the consumed argument is never checked for
            // looking like an option.
            int Number() { var v = Value(); return int.TryParse(v, out var n) ? n : throw Bad($"{arg} expects an integer, got '{v}'."); }
            switch (arg)
            {
                case "--help": case "-h": case "/?": cli.ShowHelp = true; break;
                case "--hwid": cli.ShowHwid = true; break;
                case "--diagnose": cli.Diagnose = true; break;
                case "--set": cli.SetValue = Number(); break;
                case "--lock":
                    cli.Lock = true;
                    // The lock value is optional: the next argument is consumed only when it
                    // parses as an integer. So "--lock --hwid" sets Lock with a null LockValue and
                    // still handles --hwid.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out var lockValue)) { cli.LockValue = lockValue; i++; }
                    break;
                case "--interval": cli.IntervalMs = Number(); break;
                case "--config": cli.ConfigPath = Value(); break;
                case "--key": cli.Key = Value(); break;
                default: throw Bad($"Unknown argument: {arg}");
            }
        }
        return cli;
    }

    private static ReflectException Bad(string message) => new(message, "Run with --help to see the options.");
}
