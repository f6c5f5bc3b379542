/*
 * Runs a background waiter for a proxy dsound DLL loaded into the game or into WorldBuilder. When
 * that DLL signals a named event, the waiter connects to it and answers its launch callback with
 * rewritten arguments, a WorldBuilder config and Lua data. Start resets any earlier run, asks
 * DSoundDllInstaller to set the file up and launches Run on the thread pool; Stop resets and then
 * uninstalls. Reset cancels the shared token source, waits for the old run and restores the
 * pending values. _lock is shared with Handle, which runs on the callback's thread and reads those
 * values.
 */
using PInvoke;
using System;
using System.Threading;
using System.Threading.Tasks;
using static PInvoke.Kernel32;

namespace ARModLauncher.Experimental
{
    internal class DSoundDll
    {
        /// <summary>
        /// The "Local\" prefix places the event in the current session's namespace; CreateEvent
        /// refuses an event that already exists, so one waiter per session at a time.
        /// </summary>
        public const string SyncEventName = "Local\\galnonor_ra3_dsound_synchronization_event";
        /// <summary>
        /// Replaced on every Reset; Start takes its token only after Reset, so cancelling an old
        /// source stops only the run that used it.
        /// </summary>
        private CancellationTokenSource _cancel = new();
        /// <summary>
        /// Guards _task and the two pending values, which Handle reads from the callback thread
        /// while UI-side calls write them.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Not guarded by _lock; only used to reject a second Reset while one is still awaiting the
        /// old task.
        /// </summary>
        private bool resetting = false;
        private Task _task = null;
        private string _nextWbConfig = null;
        private string _nextCoronaVersion = null;

        public bool Available
        {
            get
            {
                // True only once the background lambda has recorded a task and that task has not
                // finished; false right after Start returns, after Reset, and after Run completes
                // or faults.
                lock (_lock) { return _task?.IsCompleted is false; }
            }
        }

        public async Task Start(bool notifyWhenMissingFile)
        {
            await Reset();

            var cancelToken = _cancel.Token;

            // When setup fails or the user declines, nothing is started and Available stays false.
            if (!await DSoundDllInstaller.SetUpDSoundDll(notifyWhenMissingFile))
            {
                return;
            }
            
            _ = Task.Run(async () =>
            {
                try
                {
                    // Exceptions from Run, including CreateEvent finding the event already
                    // present, are stored in the task and surface at the await below, after the
                    // task is recorded.
                    var task = Run(cancelToken);
                    lock (_lock) { _task = task; }
                    await task;
                }
                catch (OperationCanceledException)
                {
                    App.Log("DSoundDll background task cancelled.");
                }
                catch (Exception e)
                {
                    App.Log("Unexpected error in DSoundDll background task: " + e);
                    App.ShowMessageBox(Properties.Resources.Error_CapFunctionAbort, Panuon.UI.Silver.MessageBoxIcon.Error);
                }
            });
        }

        public async Task Stop()
        {
            await Reset();
            // The waiter is cancelled and awaited before the file is removed.
            await DSoundDllInstaller.UninstallDSoundDll();
        }

        /// <summary>
        /// When setup reports true, a task that is already running is left as it is; with none
        /// running, one is started.
        /// </summary>
        public async Task<bool> EnsureAvailaible(bool notifyWhenMissingFile)
        {
            // Start resets and sets up a second time; passing false avoids a second prompt. If
            // setup returns false, whatever Available already reads is returned.
            if (await DSoundDllInstaller.SetUpDSoundDll(notifyWhenMissingFile) && !Available)
            {
                await Start(false);
            }
            return Available;
        }

        public void SetNextCoronaVersion(string version)
        {
            lock (_lock) { _nextCoronaVersion = version; }
        }

        public void SetNextWorldBuilderConfig(string config)
        {
            // Handle takes this value once and sets it back to null, so each call allows one
            // WorldBuilder launch with that config.
            lock (_lock) { _nextWbConfig = config; }
        }

        private async Task Reset()
        {
            if (resetting)
            {
                throw new InvalidOperationException("DSoundDll.Reset: Already resetting");
            }

            resetting = true;

            try
            {
                // The old source is disposed only after its task has been awaited, so its
                // registrations in WaitAsync are gone first.
                using (var oldCancel = _cancel)
                {
                    _cancel = new();

                    Task oldTask = null;
                    lock (_lock)
                    {
                        // With no task recorded, awaiting a completed task keeps the rest of Reset
                        // the same.
                        oldTask = _task ?? Task.CompletedTask;
                        _task = null;
                        // Pending values go back to their defaults: the version to the current mod
                        // version, the WorldBuilder config to null so a WorldBuilder launch runs
                        // unmodified.
                        _nextCoronaVersion = Models.AppData.CurrentModVersion;
                        _nextWbConfig = null;
                    }
                    
                    // Cancelling ends the event wait or the delay in the old Run; if Run is
                    // already inside the connect call, the token does not reach it and Reset waits
                    // for that call to return.
                    oldCancel.Cancel();
                    try
                    {
                        await oldTask;
                    }
                    catch (Exception)
                    {
                        // ignore when old task got cancelled, or faulted: Start has logged its fault.
                    }
                }
            }
            finally
            {
                resetting = false;
            }
        }

        private async Task Run(CancellationToken cancel)
        {
            // Auto-reset and created unsignalled; one Set from the DLL side releases this single
            // waiter.
            using var ev = CreateEvent();
            // Both the event signal and the one-second delay must finish; the same token cancels
            // both, so Reset ends this stage.
            await Task.WhenAll(
                WaitAsync(ev, cancel),
                // Cooldown to prevent DllSound from rehook CreateFile on WorldBuilder.exe making the program crash,
                // this had been effective on lots of computers that I tested.
                Task.Delay(TimeSpan.FromSeconds(1), cancel));

            try
            {
                // The license is read on the UI thread through the dispatcher; Handle is passed as
                // the callback that supplies per-launch data, and the result is a Win32 error
                // code.
                var attachResult = CrazyEditor.Lyi.TryConnectGameWithDSound(
                    App.Current.Dispatcher.Invoke(() => Models.AppData.OnlineData.License),
                    BackgroundTasks.GameIpc.ServerName,
                    Models.AppData.LuaPluginPath,
                    new CrazyEditor.Lyi.CombineArguments(Handle),
                    s => App.Log("[DSoundDll] " + s));
                App.Log($"DSoundDll attach result: {attachResult}");
                // Success is only logged, access denied shows a resource warning, and any other
                // code is shown raw.
                switch (attachResult)
                {
                    case Win32ErrorCode.ERROR_SUCCESS:
                        break;

                    case Win32ErrorCode.ERROR_ACCESS_DENIED:
                        App.ShowMessageBox(Properties.Resources.Error_CapFunctionFail, Panuon.UI.Silver.MessageBoxIcon.Warning);
                        break;

                    default:
                        App.ShowMessageBox("Unexpected: " + attachResult.ToString(), Panuon.UI.Silver.MessageBoxIcon.Warning);
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures here are shown and not rethrown, so the catch blocks in Start only see
                // errors from before the connect call.
                App.Log($"DSoundDll attach failed: {e}");
                App.ShowMessageBox("DSoundDll failed: " + e, Panuon.UI.Silver.MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Grants the world SID Modify rights so that a process running under another token can set
        /// the event.
        /// </summary>
        private static EventWaitHandle CreateEvent()
        {
            var securityAttributes = new System.Security.AccessControl.EventWaitHandleSecurity();
            var everyoneRule = new System.Security.AccessControl.EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid, null),
                    System.Security.AccessControl.EventWaitHandleRights.Modify,
                    System.Security.AccessControl.AccessControlType.Allow);
            securityAttributes.AddAccessRule(everyoneRule);

            EventWaitHandle syncEvent = System.Threading.EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, SyncEventName, out var createdNew, securityAttributes);
            
            // An existing event means another waiter already holds it; the new handle is closed
            // and Run faults.
            if (!createdNew)
            {
                syncEvent.Dispose();
                throw new Exception("Event already created");
            }

            return syncEvent;
        }
        
        /// <summary>
        /// Turns a WaitHandle into an awaitable task through a thread-pool registration with an
        /// infinite timeout (-1) that fires once.
        /// </summary>
        private static async Task WaitAsync(WaitHandle handle, CancellationToken token)
        {
            var taskSource = new TaskCompletionSource();
            using var cancelRegistration = token.Register(() => taskSource.TrySetCanceled());
            var waitRegistration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timeout) =>
            {
                // With a -1 timeout the flag is not expected to be true; the branch faults the
                // task instead of completing it.
                if (timeout)
                {
                    taskSource.TrySetException(new Exception($"{nameof(timeout)} is true"));
                    return;
                }
                taskSource.TrySetResult();
            }, null, -1, true);
            try
            {
                await taskSource.Task;
            }
            finally
            {
                // Unregistering in finally, whether signalled or cancelled, stops the thread pool
                // from watching the handle before Run disposes it.
                waitRegistration.Unregister(null);
            }
        }
        
        /// <summary>
        /// Returning false lets the process start with its own arguments. Names containing
        /// "WorldBuilder" in any case, e.g. "worldbuilder.exe", consume the pending config; other
        /// executables get launch arguments for the selected mod, rewritten on the UI thread, plus
        /// Lua data.
        /// </summary>
        private bool Handle(string exePath, string arguments, out string newArguments, out string wbConfig, out string luaData, out string debugCommand, out string gameLicense, out string uuid)
        {
            Models.ModFile modFile = default;
            newArguments = arguments;
            wbConfig = string.Empty;
            luaData = string.Empty;

            (debugCommand, gameLicense, uuid) = App.Current.Dispatcher.Invoke(() => {
                return (Models.EaDebugIpc.GetDebugCommand(Models.AppData.LauncherConfig.GenerateDump),
                    Models.AppData.OnlineData.GameLicense,
                    Models.AppData.Uuid ?? string.Empty);
            });

            if (System.IO.Path.GetFileName(exePath).Contains("WorldBuilder", StringComparison.OrdinalIgnoreCase))
            {
                lock (_lock)
                {
                    if (_nextWbConfig is null)
                    {
                        App.Log($"DSoundDll callback - WorldBuilder: {exePath} <- wbConfig is null, will launch original");
                        return false;
                    }
                    wbConfig = _nextWbConfig;
                    _nextWbConfig = null;
                }
                App.Log($"DSoundDll callback - WorldBuilder: {exePath} <- wbConfig: {wbConfig}");
            }
            else
            {
                var launchArgs = App.Current.Dispatcher.Invoke(() => {
                    return Models.GameLauncher.GetComputedLaunchArguments();
                });

                modFile = Models.AppData.AllModData.SelectedLaunchMod;

                lock (_lock)
                {
                    // The pending corona version is only logged here.
                    App.Log("DSoundDll callback - Game: Next time default: " + _nextCoronaVersion);

                    if (modFile is null)
                    {
                        App.Log($"DSoundDll callback - Game: {exePath} <- modFile is null, will launch original");
                        return false;
                    }
                }

                App.Log($"DSoundDll callback - Game: {exePath} <- modFile: {modFile}");

                // Original arguments "-win" and computed "-extra" become "-win -extra" before
                // RewriteArguments sees them.
                arguments += " ";
                arguments += launchArgs;

                var rewriteResult = App.Current.Dispatcher.Invoke(() =>
                {
                    return Models.GameLauncher.RewriteArguments(arguments, true, modFile);
                });
                // On a null result newArguments keeps the original arguments.
                if (rewriteResult is null)
                {
                    App.Log("DSoundDll callback - RewriteArguments returns null, aborting");
                    return false;
                }

                newArguments = rewriteResult.NewArguments;
                App.Log("DSoundDll callback - New Arguments: " + newArguments);
                luaData = rewriteResult.LuaBridgeCustomData;
            }
            
            return true;
        }
    }
}
