// Stand-in for the unserved package NeoLua (Neo.IronLua): the values a chunk returned.
using System.Globalization;
using MoonSharp.Interpreter;

namespace Neo.IronLua;

public class LuaResult
{
    private readonly DynValue[] _values;

    internal LuaResult(DynValue value)
    {
        _values = value.Type == DataType.Tuple ? value.Tuple : new[] { value };
    }

    /// <summary>
    /// Missing values and nil give the default. A bool is read by Lua's rule: only nil and false
    /// are false.
    /// </summary>
    public T GetValueOrDefault<T>(int index, T @default)
    {
        if (index < 0 || index >= _values.Length || _values[index].IsNil())
        {
            return @default;
        }
        if (typeof(T) == typeof(bool))
        {
            return (T)(object)_values[index].CastToBool();
        }
        return _values[index].ToObject() is T value ? value : (T)Convert.ChangeType(_values[index].ToObject(), typeof(T), CultureInfo.InvariantCulture);
    }
}
