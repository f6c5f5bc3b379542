/*
 * Checks the launcher's command-line switches using the same Parser instance that EntryPoint keeps
 * in a private static field, fetched by reflection, so the tests parse with the program's own
 * settings. One test sets every switch. One gives only an unknown switch and expects no errors and
 * default values. The last formats an Options back into a command line, splits it and parses it
 * again, as a restarted process would.
 */
using System.Reflection;
using System.Text;
using CommandLine;

namespace ARModLauncher.Tests;

/// <summary>
/// The switches EntryPoint.Main reads, parsed by the program's own parser.
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// GetField returns null if EntryPoint's field is renamed or removed; the null-forgiving
    /// GetValue then throws while the class is initialised, so every test here fails.
    /// </summary>
    private static readonly Parser _parser = (Parser)typeof(EntryPoint)
        .GetField("_parser", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void EachSwitchIsRead()
    {
        // The path travels as Base64 of its Encoding.Default bytes, so its spaces and backslashes
        // fit in one argument; the assertion below decodes it the same way.
        var path = Convert.ToBase64String(Encoding.Default.GetBytes(@"C:\Games\Red Alert 3"));
        var result = _parser.ParseArguments<Options>(new[]
        {
            "--restartedasadmin", "--setupdirectories", "--delayedstart",
            "--setupgamepathbase64", path, "--setupgamelanguage", "chinese_t"
        });

        Assert.Empty(result.Errors);
        Assert.True(result.Value.RestartedAsAdmin);
        Assert.True(result.Value.SetupDirectories);
        Assert.True(result.Value.DelayedStart);
        Assert.Equal(@"C:\Games\Red Alert 3", Encoding.Default.GetString(Convert.FromBase64String(result.Value.SetupGamePathBase64)));
        Assert.Equal("chinese_t", result.Value.SetupGameLanguage);
    }

    [Fact]
    public void NoSwitchStartsNormallyAndUnknownOnesAreIgnored()
    {
        // The test requires an unknown switch with a value to produce no errors, with every flag
        // false and the path null.
        var result = _parser.ParseArguments<Options>(new[] { "--unknown", "value" });

        Assert.Empty(result.Errors);
        Assert.False(result.Value.RestartedAsAdmin || result.Value.SetupDirectories || result.Value.DelayedStart);
        Assert.Null(result.Value.SetupGamePathBase64);
    }

    [Fact]
    public void RestartCommandLineIsReadBackByTheNewProcess()
    {
        // The guide's page 3 restarts the launcher elevated with the game path and language to set up.
        var options = new Options
        {
            RestartedAsAdmin = true,
            SetupGamePathBase64 = Convert.ToBase64String(Encoding.Default.GetBytes("/games/红色警戒 3")),
            SetupGameLanguage = "english"
        };

        // FormatCommandLine writes only the set options as one string, and SplitArgs turns it back
        // into separate arguments. The Base64 form keeps the non-ASCII path intact through that
        // round trip, and DelayedStart, left unset, must still read false.
        var arguments = _parser.FormatCommandLine(options).SplitArgs(false);
        var result = _parser.ParseArguments<Options>(arguments);

        Assert.True(result.Value.RestartedAsAdmin);
        Assert.False(result.Value.DelayedStart);
        Assert.Equal(options.SetupGamePathBase64, result.Value.SetupGamePathBase64);
        Assert.Equal("english", result.Value.SetupGameLanguage);
    }
}
