/*
 * Wraps an IronLua engine with one global environment. The lock around every access lets the FSM's
 * Lua requests and the audio-thread update that writes "state" share it. Compiled chunks are
 * cached by their exact source text, so code run again is not compiled again.
 */
using Neo.IronLua;
using System.Collections.Generic;

namespace CoronaBGMPlayer
{
    public class Lua : System.IDisposable
    {
        public object this[string key]
        {
            get => GetGlobal<object>(key);
            set => SetGlobal(key, value);
        }

        private readonly object _lock = new object();
        private readonly Neo.IronLua.Lua _lua = new Neo.IronLua.Lua();
        private readonly Dictionary<string, LuaChunk> _compiled = new Dictionary<string, LuaChunk>();
        private readonly LuaGlobal _env;

        public Lua()
        {
            _env = new LuaGlobal(_lua);
        }

        public T GetGlobal<T>(string name)
        {
            lock (_lock)
            {
                // The cast throws if the stored value is not a T, and a missing value cannot
                // become a value type.
                return (T)_env.GetValue(name, false);
            }
        }
        public void SetGlobal<T>(string name, T value)
        {
            lock (_lock)
            {
                _env.SetValue(name, value, false);
            }
        }

        public LuaResult RunLuaCode(string code)
        {
            lock (_lock)
            {
                // The cache is keyed by the full code string, so text that differs only in
                // whitespace is compiled and kept separately.
                if (!_compiled.TryGetValue(code, out var chunk))
                {
                    chunk = _lua.CompileChunk(code, "runtime.lua", null);
                    _compiled[code] = chunk;
                }

                return _env.DoChunk(chunk);
            }
        }

        public void Dispose()
        {
            _lua.Dispose();
        }
    }
}
