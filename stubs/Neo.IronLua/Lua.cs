// Stand-in for the unserved package NeoLua (Neo.IronLua): the script engine CoronaBGMPlayer.Lua wraps, running on MoonSharp.
using MoonSharp.Interpreter;

namespace Neo.IronLua;

/// <summary>
/// The engine. Chunks are checked for syntax when compiled; each LuaGlobal loads them into its own
/// environment, because MoonSharp binds a loaded function to one globals table.
/// </summary>
public class Lua : IDisposable
{
    internal Script Script { get; } = new Script(CoreModules.Preset_SoftSandbox);

    /// <summary>
    /// Throws LuaParseException when the code is not valid Lua.
    /// </summary>
    public LuaChunk CompileChunk(string code, string name, LuaCompileOptions? options)
    {
        try
        {
            Script.LoadString(code, null, name);
        }
        catch (SyntaxErrorException e)
        {
            throw new LuaParseException(e.DecoratedMessage ?? e.Message, e);
        }
        return new LuaChunk(code, name);
    }

    public void Dispose()
    {
    }
}

public class LuaCompileOptions
{
}

public class LuaChunk
{
    internal LuaChunk(string code, string name)
    {
        Code = code;
        Name = name;
    }

    internal string Code { get; }
    internal string Name { get; }
}

public class LuaParseException : Exception
{
    public LuaParseException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
