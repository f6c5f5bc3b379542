namespace ARModLauncher.Models;

/// <summary>
/// The data the Lua plugin in the game reads when it starts.
/// </summary>
internal static class RA3LuaBridge
{
    /// <summary>
    /// Where the launcher keeps the mod data, the command line the game was started with and the
    /// mod version; the caller sends it as camelCase JSON.
    /// </summary>
    public static object BuildLuaCustomData(string dataPath, string cmdline, string modVersion)
    {
        return new LuaCustomData(dataPath, cmdline, modVersion);
    }

    public record LuaCustomData(string DataPath, string CommandLine, string ModVersion);
}
