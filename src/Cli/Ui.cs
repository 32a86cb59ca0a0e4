/*
 * Console output and prompts. Colours are reset after each write; end of input ends a prompt with
 * its documented fallback, so redirected input and output never fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShieldwallReflect.Cli;

/// <summary>
/// Wraps Console with fixed indents and optional colours. Its one piece of static state is the
/// length of the last status line, which StatusLine and ClearStatusLine share so that a status can
/// be overwritten or erased in place. Every prompt goes through Ask, which returns null at end of
/// input, and each prompt maps that null to its own return value instead of asking again.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Length of the last status text; zero before any status and after ClearStatusLine.
    /// </summary>
    private static int _statusLength;

    public static void Banner(string version)
    {
        // The top and bottom rules repeat ═ once per title character, so the frame width follows
        // the length of the version string.
        var title = $"  ShieldwallReflect  v{version}  ";
        Line("╔" + new string('═', title.Length) + "╗", ConsoleColor.Cyan);
        Line("║" + title + "║", ConsoleColor.Cyan);
        Line("╚" + new string('═', title.Length) + "╝", ConsoleColor.Cyan);
    }

    public static void SingleplayerNotice() => Line("  For single-player use only. Do not use it in multiplayer.", ConsoleColor.DarkYellow);

    public static void Section(string title)
    {
        Line("");
        Line("── " + title + " ──", ConsoleColor.Cyan);
    }

    public static void Line(string text, ConsoleColor? color = null) => Write(text + Environment.NewLine, color);

    public static void Info(string text) => Line("  " + text);
    public static void Success(string text) => Line("  ✓ " + text, ConsoleColor.Green);
    public static void Warn(string text) => Line("  ! " + text, ConsoleColor.Yellow);
    public static void Hint(string text) => Line("    " + text, ConsoleColor.DarkGray);

    public static void Error(string message, string? hint)
    {
        Line("  ✗ " + message, ConsoleColor.Red);
        if (hint is not null) Hint(hint);
    }

    public static void KeyValue(string key, string value, int width) => Line("  " + key.PadRight(width) + value);

    public static void Table(IReadOnlyList<string> columns, IReadOnlyList<string[]> rows, int highlightRow)
    {
        // Each column is as wide as the longest of its header and every row's cell at that index;
        // a row shorter than the header list counts as 0 there. Example: header "Size" (4) with
        // cells "8" and "16" gives width 4.
        var widths = columns.Select((c, i) => rows.Select(r => i < r.Length ? r[i].Length : 0).Append(c.Length).Max()).ToArray();
        // Cells are padded to their column width and joined by two spaces, and TrimEnd drops the
        // last cell's padding. Rows must not have more cells than there are columns, since widths
        // holds one entry per column.
        string Format(IReadOnlyList<string> cells) => "  " + string.Join("  ", cells.Select((c, i) => c.PadRight(widths[i]))).TrimEnd();
        Line(Format(columns), ConsoleColor.White);
        // The rule spans every width plus the two-space gaps between columns: widths 4, 6 and 3
        // give 13 + 2·2 = 17 dashes.
        Line("  " + new string('─', widths.Sum() + 2 * (widths.Length - 1)));
        // A highlightRow of -1 matches no row, so nothing is drawn in green.
        for (int i = 0; i < rows.Count; i++) Line(Format(rows[i]), i == highlightRow ? ConsoleColor.Green : null);
    }

    public static void StatusLine(string text)
    {
        // The carriage return goes back to the line start, and padding to the previous length
        // erases leftover characters. Example: "Locked 12" written after "Locked 1234" is padded
        // to 11 characters.
        Write("\r" + text.PadRight(_statusLength), null);
        _statusLength = text.Length;
    }

    public static void ClearStatusLine()
    {
        if (_statusLength == 0) return;
        // Blanks exactly the characters last drawn and returns to column 0, so the next Line
        // starts on a clean line. With no status shown it writes nothing.
        Write("\r" + new string(' ', _statusLength) + "\r", null);
        _statusLength = 0;
    }

    public static string PromptText(string label) => Ask(label + ": ")?.Trim() ?? "";

    public static bool PromptYesNo(string question, bool defaultYes)
    {
        while (true)
        {
            // Unrecognised answers ask again. End of input (null) answers no, whatever defaultYes
            // is.
            var answer = Ask($"{question} {(defaultYes ? "[Y/n]" : "[y/N]")} ")?.Trim().ToLowerInvariant();
            switch (answer)
            {
                case null: return false;
                case "": return defaultYes;
                case "y": case "yes": return true;
                case "n": case "no": return false;
            }
        }
    }

    public static int? PromptInt(string label, int min, int max)
    {
        while (true)
        {
            var answer = Ask($"{label} ({min}..{max}, Enter to cancel): ")?.Trim();
            // Blank input and end of input both cancel with null, so the loop cannot spin on a
            // closed input stream.
            if (string.IsNullOrEmpty(answer)) return null;
            // Non-numeric and out-of-range answers warn and ask again; min and max are both
            // allowed.
            if (!int.TryParse(answer, out var n)) Warn("Enter a whole number.");
            else if (n < min || n > max) Warn($"Value must be between {min} and {max}.");
            else return n;
        }
    }

    /// <summary>
    /// End of input yields "q".
    /// </summary>
    public static string PromptChoice(string prompt) => Ask(prompt + " ")?.Trim() ?? "q";

    private static string? Ask(string prompt)
    {
        Write("  " + prompt, ConsoleColor.White);
        return Console.ReadLine();
    }

    private static void Write(string text, ConsoleColor? color)
    {
        // Colour is set and reset only when one is given, so uncoloured writes keep whatever
        // colour the console already had.
        if (color is ConsoleColor c) Console.ForegroundColor = c;
        Console.Write(text);
        if (color is not null) Console.ResetColor();
    }
}
