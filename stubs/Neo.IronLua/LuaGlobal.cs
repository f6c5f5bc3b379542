// Stand-in for the unserved package NeoLua (Neo.IronLua): a global environment over a MoonSharp table.
using MoonSharp.Interpreter;

namespace Neo.IronLua;

/// <summary>
/// Globals set here are seen by every chunk run here; names not set here fall back to the
/// engine's standard library (string, math, table, ...).
/// </summary>
public class LuaGlobal
{
    private readonly Lua _lua;
    private readonly Table _table;
    private readonly Dictionary<LuaChunk, DynValue> _loaded = new();

    public LuaGlobal(Lua lua)
    {
        _lua = lua;
        _table = new Table(lua.Script);
        _table.MetaTable = new Table(lua.Script);
        _table.MetaTable.Set("__index", DynValue.NewTable(lua.Script.Globals));
    }

    public object? GetValue(object key, bool rawGet)
    {
        var value = _table.Get(key);
        if (value.IsNil() && !rawGet)
        {
            value = _lua.Script.Globals.Get(key);
        }
        return value.ToObject();
    }

    public void SetValue(object key, object? value, bool rawSet) => _table.Set(key, DynValue.FromObject(_lua.Script, value));

    public LuaResult DoChunk(LuaChunk chunk, params object[] callArgs)
    {
        if (!_loaded.TryGetValue(chunk, out var function))
        {
            function = _lua.Script.LoadString(chunk.Code, _table, chunk.Name);
            _loaded[chunk] = function;
        }
        return new LuaResult(_lua.Script.Call(function, callArgs));
    }
}
