/*
 * Wraps a native state machine library called through P/Invoke, fed by a named-pipe server. A
 * background task waits for one client, passes each chunk it reads to the native side under _lock,
 * and on disconnect tells the native side and raises Disconnected before trying again after five
 * seconds. The owner calls Update to step the machine at most once per UpdateInterval while
 * connected, to record the mute status and to copy the current state into the Lua global "state".
 * Unit weights and config are turned into JSON and sent to the native side whenever either is set.
 * Native log lines and Lua requests come back through delegates kept alive by GCHandles.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TechnologyAssembler.Core.Hashing;
using System.IO.Pipes;

namespace CoronaBGMPlayer
{
    public sealed class FSM : IDisposable
    {
        private const string FsmDll = "CoronaBGMPlayer.FSM.dll";
        /// <summary>
        /// Guards every native call and every mutable field, because the pipe task and the owner's
        /// threads both touch them.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Built in the field initializer, so the native machine exists before the constructor body
        /// sets callbacks and state.
        /// </summary>
        private readonly FSMPointer _fsm = Construct();
        private readonly Lua _lua;
        private readonly Stopwatch _timer = new Stopwatch();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private bool _connected;
        private string _latestState;
        private bool _wasMuted;
        private TimeSpan _updateInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Keys are case-insensitive. Controller.LoadXml reuses this comparer when it rebuilds the
        /// map.
        /// </summary>
        private ImmutableDictionary<string, double> _unitWeights = ImmutableDictionary.Create<string, double>(StringComparer.OrdinalIgnoreCase);
        private FsmConfig _fsmConfig = new FsmConfig();

        /// <summary>
        /// Two calls to the native side: the first, with a null buffer, gets the count, and the
        /// second fills the buffer with pointers to UTF-8 names. These are copied once into managed
        /// strings.
        /// </summary>
        static FSM()
        {
            var count = GetStateNames(null, 0);
            var buffer = new nint[count];
            GetStateNames(buffer, count);
            States = buffer.Select(ToString).ToArray();
        }

        public FSM(Lua lua)
        {
            _lua = lua;
            // Native log messages go to Trace and then to FsmLogMessage subscribers, on whatever
            // thread the native side calls from.
            _fsm.SetCallback(s =>
            {
                Trace.WriteLine(s);
                FsmLogMessage?.Invoke(this, s);
            });
            // The native side can run Lua code in the shared environment. The LuaResult is thrown
            // away.
            _fsm.SetCallLua(code => _lua.RunLuaCode(code));
            // SetState returns the name of the state now in effect, and that name is what gets
            // stored and published to Lua.
            _latestState = ToString(SetState(_fsm, "MenuTrack"));
            _lua["state"] = _latestState;

            _timer.Start();
            // The task is not awaited. Dispose stops it through _cancellation.
            Task.Run(() => ReadTask(_cancellation.Token), _cancellation.Token);
        }

        public static IReadOnlyList<string> States { get; }
        public int Player
        {
            get
            {
                lock (_lock)
                {
                    return GetPlayer(_fsm);
                }
            }
            set
            {
                lock (_lock)
                {
                    SetPlayer(_fsm, value);
                }
            }
        }
        public string State
        {
            get
            {
                lock (_lock)
                {
                    return _latestState;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Stores the name returned by the native side, not the name passed in.
                    _latestState = ToString(SetState(_fsm, value));
                }
            }
        }
        /// <summary>
        /// Gives the value stored by the last Update, not a fresh native query.
        /// </summary>
        public bool IsMuted
        {
            get
            {
                lock (_lock)
                {
                    return _wasMuted;
                }
            }
        }
        public TimeSpan UpdateInterval
        {
            get
            {
                lock (_lock)
                {
                    return _updateInterval;
                }
            }
            set
            {
                lock (_lock)
                {
                    _updateInterval = value;
                }
            }
        }
        public ImmutableDictionary<string, double> UnitWeights
        {
            get
            {
                lock (_lock)
                {
                    return _unitWeights;
                }
            }
            set
            {
                // Each set sends the whole weight table together with the current config.
                using var _ = new Locker(_lock);
                _unitWeights = value;
                UpdateBgmData();
            }
        }
        public FsmConfig FsmConfig
        {
            get
            {
                lock (_lock)
                {
                    return _fsmConfig;
                }
            }
            set
            {
                // Like UnitWeights, this sends the full JSON again so the native side always has
                // both parts.
                using var _ = new Locker(_lock);
                _fsmConfig = value;
                UpdateBgmData();
            }
        }

        public event EventHandler? Disconnected;
        public event EventHandler<string>? FsmLogMessage;

        /// <summary>
        /// Passes a reference to the span's first byte together with its length, so the native side
        /// reads the bytes in place.
        /// </summary>
        public void FillData(Span<byte> data)
        {
            using var _ = new Locker(_lock);
            FillData(_fsm, ref MemoryMarshal.GetReference(data), (uint)data.Length);
        }

        /// <summary>
        /// Stepping is limited by a stopwatch. With the default one-second interval, an audio
        /// callback every 10 ms causes a Tick only about once in a hundred calls. Mute and the Lua
        /// "state" global are refreshed on every call, even when no client is connected. Returns
        /// true if the stored state differs from previousState.
        /// </summary>
        public bool Update(string previousState)
        {
            using var _ = new Locker(_lock);
            if (_connected && _timer.Elapsed >= _updateInterval)
            {
                _timer.Restart();
                _latestState = ToString(Tick(_fsm));
            }
            _wasMuted = IsMusicMuted(_fsm);
            _lua["state"] = _latestState;
            if (_latestState != previousState)
            {
                Trace.WriteLine($"State changed by FSM: {previousState} => {_latestState}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The using declarations are disposed in reverse order: Cancel runs, then the token source
        /// is disposed, then the native handle is released. All of this happens before the first
        /// declaration's scope ends.
        /// </summary>
        public void Dispose()
        {
            using var _ = new Locker(_lock);
            using var __ = _fsm;
            using var ___ = _cancellation;
            _cancellation.Cancel();
        }

        /// <summary>
        /// Blank or whitespace-only names hash to 0. Anything else is lowercased first, so names
        /// differing only in case hash alike.
        /// </summary>
        public static uint EAHash(string target) => string.IsNullOrWhiteSpace(target) ? 0 : FastHash.GetHashCode(target.ToLower());

        private void UpdateBgmData()
        {
            // The array mixes a uint hash and a double weight, so its element type is double and
            // each pair is written as two JSON numbers. The naming policy then gives keys such as
            // unitWeights and fightThreshold.
            var data = new
            {
                UnitWeights = _unitWeights.Select(x => new[] { EAHash(x.Key), x.Value }),
                _fsmConfig.Interval,
                _fsmConfig.FightThreshold,
                _fsmConfig.AdvantageThreshold,
                _fsmConfig.DisadvantageThreshold
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            // The pointer returned by the native side is not used.
            SetWeightTable(_fsm, json);
        }

        private async Task ReadTask(CancellationToken token)
        {
            while (true)
            {
                try
                {
                    // Pipe ACLs and message mode exist only on Windows; elsewhere the pipe is a
                    // plain byte-mode pipe and the native side reassembles the messages.
                    PipeSecurity? pipeSecurity = null;
                    // On Windows the pipe gives read/write access to the current user and full
                    // control to the token's owner.
                    if (OperatingSystem.IsWindows())
                    {
                    pipeSecurity = new PipeSecurity();

                    using var currentIdentity = WindowsIdentity.GetCurrent();
                    SecurityIdentifier? user = currentIdentity.User;
                    if (user is not null)
                    {
                        pipeSecurity.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    }
                    SecurityIdentifier? owner = currentIdentity.Owner;
                    if (owner is not null)
                    {
                        pipeSecurity.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
                    }
                    else
                    {
                        Trace.WriteLine("Cannot obtain current user's owner token, GameIPC may fail with insufficient permissions");
                    }
                    }

                    // A single instance means only one client can be connected at a time.
                    using var connection = NamedPipeServerStreamConstructors.New("RA3CoronaBGMPlayer", PipeDirection.InOut, 1, OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity, HandleInheritability.None, 0);
                    await connection.WaitForConnectionAsync(token);
                    Trace.WriteLine("IPC Connected!");
                    lock (_lock)
                    {
                        _connected = true;
                    }
                    while (true)
                    {
                        // Data is read in chunks of up to 1024 bytes. Larger messages arrive over
                        // several reads and go to the native side piece by piece.
                        var buffer = new Memory<byte>(new byte[1024]);
                        var read = await connection.ReadAsync(buffer, token);
                        // A zero-length read means the client closed the pipe. The loop leaves
                        // through finally and waits for a new client.
                        if (read == 0)
                        {
                            break;
                        }
                        lock (_lock)
                        {
                            // Checked again inside the lock, so a chunk read just before
                            // cancellation is dropped and never given to a machine that is being
                            // disposed.
                            token.ThrowIfCancellationRequested();
                            FillData(buffer.Slice(0, read).Span);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the outer loop. Any other error is logged and the server
                    // starts again after the delay.
                    Trace.WriteLine("Read Task cancelled.");
                    break;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in ipc connection: " + ex);
                }
                finally
                {
                    Trace.WriteLine("IPC Disconnected!");
                    lock (_lock)
                    {
                        _connected = false;
                        // Dispose may already have released the native handle, and calling into it
                        // after that is not allowed.
                        if (!_fsm.IsClosed)
                        {
                            NotifyConnectionLost(_fsm);
                        }
                    }
                    // Raised outside the lock, and also on the cancellation path, because finally
                    // runs before the break.
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
        }

        /// <summary>
        /// A null pointer from the native side becomes InvalidDataException instead of a null
        /// string.
        /// </summary>
        private static string ToString(nint pointer) => Marshal.PtrToStringUTF8(pointer) ?? throw new InvalidDataException();

        /// <summary>
        /// Owns the native machine and calls destroy when released. The two GCHandles keep the
        /// callback delegates from being collected while the native side holds their function
        /// pointers.
        /// </summary>
        private class FSMPointer : SafeHandle
        {
            private GCHandle? _callbackHandle;
            private GCHandle? _callLuaHandle;
            private FSMPointer() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            public void SetCallback(Action<string> callback)
            {
                // Setting a callback again frees the handle of the earlier delegate first.
                FreeCallback();
                // Invalid UTF-8 is passed on as a fixed placeholder text instead of null.
                var nativeCallback = new Callback((message, _) => callback(Marshal.PtrToStringUTF8(message) ?? "<Failed to decode UTF8>"));
                _callbackHandle = GCHandle.Alloc(nativeCallback);
                FSM.SetCallback(this, Marshal.GetFunctionPointerForDelegate(nativeCallback), IntPtr.Zero);
            }
            public void SetCallLua(Action<string> callLua)
            {
                FreeCallLua();
                var nativeCallback = new Callback((message, _) => callLua(Marshal.PtrToStringUTF8(message) ?? "<Failed to decode UTF8>"));
                _callLuaHandle = GCHandle.Alloc(nativeCallback);
                FSM.SetCallLua(this, Marshal.GetFunctionPointerForDelegate(nativeCallback), IntPtr.Zero);
            }
            /// <summary>
            /// Frees both delegate handles, then lets the base class release the native handle
            /// through ReleaseHandle.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                FreeCallback();
                FreeCallLua();
                base.Dispose(disposing);
            }
            protected override bool ReleaseHandle()
            {
                Destroy(handle);
                return true;
            }

            private void FreeCallback() { _callbackHandle?.Free(); _callbackHandle = null; }
            private void FreeCallLua() { _callLuaHandle?.Free(); _callLuaHandle = null; }

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void Callback(nint message, nint data);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CallBack(nint message, nint data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CallLua(nint message, nint data);

        /// <summary>
        /// Given a null array it only returns the number of state names. Otherwise it fills up to
        /// size entries.
        /// </summary>
        [DllImport(FsmDll, EntryPoint = "getStateNames", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetStateNames(nint[]? names, uint size);
        [DllImport(FsmDll, EntryPoint = "construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern FSMPointer Construct();
        [DllImport(FsmDll, EntryPoint = "destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Destroy(nint fsmPointer);
        [DllImport(FsmDll, EntryPoint = "setPlayer", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPlayer(FSMPointer fsm, int player);
        [DllImport(FsmDll, EntryPoint = "getPlayer", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPlayer(FSMPointer fsm);
        [DllImport(FsmDll, EntryPoint = "setCallback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetCallback(FSMPointer fsm, nint callback, nint custom);
        [DllImport(FsmDll, EntryPoint = "setCallLua", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetCallLua(FSMPointer fsm, nint callLua, nint custom);
        [DllImport(FsmDll, EntryPoint = "fillData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FillData(FSMPointer fsm, ref byte data, uint size);
        [DllImport(FsmDll, EntryPoint = "notifyConnectionLost", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotifyConnectionLost(FSMPointer fsm);
        [DllImport(FsmDll, EntryPoint = "setState", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint SetState(FSMPointer fsm, [MarshalAs(UnmanagedType.LPUTF8Str)] string state);
        [DllImport(FsmDll, EntryPoint = "tick", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint Tick(FSMPointer fsm);
        /// <summary>
        /// The native function returns a one-byte bool, and I1 marshals exactly that.
        /// </summary>
        [DllImport(FsmDll, EntryPoint = "isMuted", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsMusicMuted(FSMPointer fsm);
        [DllImport(FsmDll, EntryPoint = "setWeightTable", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint SetWeightTable(FSMPointer fsm, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    }
}
