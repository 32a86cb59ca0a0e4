/*
 * Exercises the command-line parser, the console prompts and the version comparison behind the
 * update check, all through their static entry points. The prompt test swaps Console input and
 * output for in-memory readers and writers, so each prompt reads only the scripted text.
 */
using System;
using System.IO;
using ShieldwallReflect.Cli;
using ShieldwallReflect.Update;
using Xunit;

namespace ShieldwallReflect.Tests;

public class CliTests
{
    [Fact]
    public void ParseReadsEveryOption()
    {
        var cli = CommandLine.Parse(new[] { "--diagnose", "--set", "250", "--lock", "300", "--interval", "100", "--config", "c.json", "--key", "abc", "--hwid", "-h" });
        Assert.True(cli.Diagnose && cli.Lock && cli.ShowHwid && cli.ShowHelp);
        Assert.Equal((250, 300, 100, "c.json", "abc"), (cli.SetValue, cli.LockValue, cli.IntervalMs, cli.ConfigPath, cli.Key));
        // A bare --lock followed by another option gets no value, and a missing --config falls
        // back to config.json beside the executable.
        var bare = CommandLine.Parse(new[] { "--lock", "--diagnose" });
        Assert.Null(bare.LockValue);
        Assert.True(bare.Diagnose);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "config.json"), bare.ConfigPath);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--set")]
    [InlineData("--set", "ten")]
    public void ParseRejectsBadArguments(params string[] args)
    {
        var ex = Assert.Throws<ReflectException>(() => CommandLine.Parse(args));
        // Each bad argument list must name its last token in the message and point the user to
        // --help in the hint.
        Assert.Contains(args[^1], ex.Message);
        Assert.Contains("--help", ex.Hint);
    }

    [Fact]
    public void PromptsEndOnEndOfInputAndRecheckRange()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        // The first PromptInt rejects 9999 as out of range and x as not a number, then accepts 42;
        // the second one reads the blank line and returns null.
        Console.SetIn(new StringReader("9999\nx\n42\n\n"));
        Assert.Equal(42, Ui.PromptInt("Set", 1, 500));
        Assert.Null(Ui.PromptInt("Set", 1, 500));
        Assert.Contains("between 1 and 500", output.ToString());
        // Any answer other than a blank line is taken as no here, even though the default is yes.
        Console.SetIn(new StringReader("maybe\n"));
        Assert.False(Ui.PromptYesNo("Save?", defaultYes: true));
        Console.SetIn(new StringReader("\n"));
        Assert.True(Ui.PromptYesNo("Save?", defaultYes: true));
        // With input exhausted, the choice prompt returns q, text returns empty and the number
        // prompt returns null.
        Assert.Equal("q", Ui.PromptChoice(">"));
        Assert.Equal("", Ui.PromptText("Key"));
        Assert.Null(Ui.PromptInt("Set", 1, 500));
    }

    /// <summary>
    /// Parts are compared as numbers, so 1.10 beats 1.9; a leading v and a -beta suffix are
    /// tolerated, and 1.2 is not newer than 1.2.0.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("v1.3.0-beta", "1.2.9", true)]
    [InlineData("1.0.0", "1.0.1", false)]
    public void IsNewerComparesNumericParts(string candidate, string current, bool newer) => Assert.Equal(newer, UpdateCheck.IsNewer(candidate, current));
}
