/*
 * Checks that the config loader accepts commented JSON with hex-string offsets and fills in
 * defaults, and that each kind of bad file raises a ConfigException whose message names the
 * problem. Every case writes its text to a temporary file that is removed afterwards.
 */
using System.IO;
using ShieldwallReflect.Config;
using Xunit;

namespace ShieldwallReflect.Tests;

public class ConfigTests
{
    /// <summary>
    /// Holds a comment and a trailing comma, and gives one offset as a hex string and one as a
    /// number, so a pass shows the loader tolerates all of these.
    /// </summary>
    private const string Valid = """
        { // comment
          "processName": "Game", "gObjectsOffset": "0x6A1B2C8", "gNamesOffset": 4096, "teamClass": "T",
          "playerProperty": "P", "valueProperty": "V", "valueMin": 1, "valueMax": 500, "columns": ["V"], }
        """;

    private static ReflectConfig Load(string? text)
    {
        var path = Path.GetTempFileName();
        // A null text deletes the temp file, which tests the path-not-found case.
        if (text is null) File.Delete(path); else File.WriteAllText(path, text);
        try { return ReflectConfig.Load(path); } finally { File.Delete(path); }
    }

    [Fact]
    public void LoadsHexOffsetsAndDefaults()
    {
        var config = Load(Valid);
        // expectedGameVersion is absent from the text, so it must default to an empty string.
        Assert.Equal((0x6A1B2C8L, 4096L, "", 500), (config.GObjectsOffset, config.GNamesOffset, config.ExpectedGameVersion, config.ValueMax));
        Assert.Equal(new[] { "V" }, config.Columns);
    }

    /// <summary>
    /// Each row swaps one fragment of the valid text; a null fragment means no file at all.
    /// </summary>
    [Theory]
    [InlineData(null, null, "not found")]
    [InlineData("{ //", "{ nope", "not valid JSON")]
    [InlineData("\"gObjectsOffset\"", "\"other\"", "Missing key 'gObjectsOffset'")]
    [InlineData("\"valueMin\": 1", "\"valueMin\": \"1\"", "valueMin")]
    [InlineData("\"valueMin\": 1", "\"valueMin\": 501", "greater than valueMax")]
    public void LoadRejectsBadFiles(string? find, string? replace, string expected) =>
        Assert.Contains(expected, Assert.Throws<ConfigException>(() => Load(find is null ? null : Valid.Replace(find, replace))).Message);
}
