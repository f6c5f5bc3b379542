/*
 * Installs and removes a proxy dsound.dll in the game's Data folder, copied from the launcher's
 * resource folder. SetUpDSoundDll and UninstallDSoundDll are the entry points: they show a
 * UserMessage's text in a message box, log other exceptions with a generic text, and return false
 * or nothing. Installing first refuses when the system KnownDLLs key lists dsound. An existing
 * file is kept only if it is ours and at least the minimum version; otherwise the resource copy is
 * checked the same way, the user may be asked, and the target is overwritten. Uninstalling deletes
 * the target only if it is recognised as ours.
 */
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Version;
using AsmResolver.PE.File;
using Microsoft.Win32;
using PInvoke;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.IO;
using Panuon.UI.Silver;
using System.Windows;

#nullable enable
namespace ARModLauncher.Experimental
{
    /// <summary>
    /// Puts the resource copy of the DLL at Data\dsound.dll under the game path and removes it
    /// again. A file counts as ours only with a version resource and the galnonorProxyDllDefinition
    /// export.
    /// </summary>
    internal static class DSoundDllInstaller
    {
        /// <summary>
        /// Used as the resource file name and as a KnownDLLs value name; the target in the game
        /// folder is written as "dsound.dll", and Windows paths ignore case.
        /// </summary>
        public const string DllName = "DSound.dll";
        public static string DllPrototypePath => Path.Combine(Models.AppData.DefaultResourceFolder, DllName);
        /// <summary>
        /// Minimum accepted version; an installed 0.1.3 counts as not installed and is overwritten,
        /// while 0.1.4 or 0.1.10 is kept.
        /// </summary>
        public static readonly Version DSoundDllVersion = new(0, 1, 4);

        /// <summary>
        /// An exception whose Message is text meant for the user, shown as it is by the two entry
        /// points.
        /// </summary>
        private class UserMessage : Exception
        {
            public override string Message { get; }
            public MessageBoxIcon Icon { get; }
            public UserMessage(string message, MessageBoxIcon icon = MessageBoxIcon.Error) : base(message)
            {
                Message = message;
                Icon = icon;
            }
        }

        public static async Task<bool> SetUpDSoundDll(bool notifyWhenMissingFile)
        {
            App.Log($"{nameof(SetUpDSoundDll)} invoked, {nameof(notifyWhenMissingFile)}={notifyWhenMissingFile}");
            try
            {
                if (!await EnsureDSoundDllInstalled(notifyWhenMissingFile))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                string message;
                if (e is UserMessage userMessage)
                {
                    message = userMessage.Message;
                }
                else
                {
                    App.Log($"{nameof(EnsureDSoundDllUninstalled)} failed: {e}");
                    message = "无法判断 DLL 预加载模式的状态";
                }
                App.ShowMessageBox($"Mod 客户端在启用 DLL 预加载模式时遇到了问题：{message}", MessageBoxIcon.Error);
                return false;
            }

            // A successful setup switches the auto-hook option off and stops it.
            if (Models.AppData.LauncherConfig.EnableAutoHook)
            {
                Models.AppData.LauncherConfig.EnableAutoHook = false;
                await App.StopAutoHook(false);
            }

            return true;
        }

        public static async Task UninstallDSoundDll()
        {
            App.Log("UninstallDSoundDll invoked");
            try
            {
                await EnsureDSoundDllUninstalled();
            }
            catch (Exception e)
            {
                string message;
                if (e is UserMessage userMessage)
                {
                    message = userMessage.Message;
                }
                else
                {
                    App.Log($"{nameof(EnsureDSoundDllUninstalled)} failed: {e}");
                    message = "无法判断 DLL 预加载模式的状态";
                }
                App.ShowMessageBox($"Mod 客户端在禁用 DLL 预加载模式时遇到了问题：{message}", MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns false when the file is absent or older than the minimum, and throws UserMessage
        /// for a file that is not ours or for an invalid game path, so callers must catch.
        /// </summary>
        public static async Task<bool> IsDsoundDllInstalled()
        {
            var destinationPath = await GetDllDestinationPath();

            if (!File.Exists(destinationPath))
            {
                return false;
            }

            // Bytes that are not a PE image make FromBytes throw an ordinary exception, which
            // SetUpDSoundDll reports with the generic text.
            if (!IsOurDll(PEImage.FromBytes(await Utils.FsUtils.SharedReadAllBytes(destinationPath)), out var gameVersion))
            {
                throw new UserMessage("由于游戏路径存在不兼容的 Dsound.dll，无法启用 DLL 预加载模式，您可以联系制作组以调查这个问题");
            }

            return gameVersion >= DSoundDllVersion;
        }

        private static async Task<bool> EnsureDSoundDllInstalled(bool notifyWhenMissingFile)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\KnownDLLs"))
            {
                var name = Path.GetFileNameWithoutExtension(DllName);
                // DLLs listed under KnownDLLs are loaded from the system directory, so a copy in
                // the game folder would be ignored; both the bare name and the name with extension
                // are checked.
                if (key?.GetValue(name) is not null || key?.GetValue(DllName) is not null)
                {
                    throw new UserMessage("由于系统 KnownDLLs 注册表的设置，无法启用 DLL 预加载模式，您可以联系制作组以调查这个问题。");
                }
            }

            var dllExists = await IsDsoundDllInstalled();

            if (dllExists)
            {
                return true;
            }

            bool ourDllExists = false;

            try
            {
                // The resource copy must also be ours and at least the minimum version; any read
                // or parse error counts as missing.
                if (IsOurDll(PEImage.FromBytes(await Utils.FsUtils.SharedReadAllBytes(DllPrototypePath)), out var modDllVersion) && modDllVersion >= DSoundDllVersion)
                {
                    ourDllExists = true;
                }
            }
            catch (Exception e)
            {
                App.LogError($"{nameof(EnsureDSoundDllInstalled)}: failed to determine our dll in resources folder: {e}");
                ourDllExists = false;
            }
            
            // A bad resource copy throws UserMessage; otherwise, with notification on, any answer
            // but Yes returns false without copying.
            if (!ourDllExists)
            {
                throw new UserMessage($"所需要的文件 {DllPrototypePath} 可能已经缺失或损坏，建议您检查电脑杀毒软件设置或尝试重新安装客户端。");
            }
            else if (!dllExists && notifyWhenMissingFile && App.ShowMessageBox("未能在游戏路径里找到 DLL 预加载模式所需的文件，是否尝试重新设置？", MessageBoxIcon.Warning, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }

            // The path is resolved again, so a game path changed in the meantime is picked up.
            string destinationPath = await GetDllDestinationPath();

            try
            {
                await Task.Run(() =>
                {
                    // Reset Read-Only attribute of the file if needed
                    var info = new FileInfo(destinationPath);
                    // Overwriting a read-only target fails, so the attribute is cleared before the
                    // copy.
                    if (info.Exists && info.IsReadOnly)
                    {
                        info.IsReadOnly = false;
                    }
                    File.Copy(DllPrototypePath, destinationPath, true);
                });

                return true;
            }
            catch (Exception e)
            {
                App.LogError($"Failure when installing dsound: " + e);
                // Any copy failure, such as a file locked by a running game, becomes a
                // UserMessage.
                throw new UserMessage("无法创建 DLL 预载所需要的文件，请确保游戏不在运行，并确保客户端拥有足够的权限");
            }
        }

        /// <summary>
        /// Throws UserMessage when the file is missing, unreadable, not ours or cannot be deleted;
        /// versions are not compared, so any version of ours is removed.
        /// </summary>
        private static async Task EnsureDSoundDllUninstalled()
        {
            byte[] bytes;
            var destinationPath = await GetDllDestinationPath();
            App.Log("Uninstalling dsound dll...");

            try
            {
                bytes = await Utils.FsUtils.SharedReadAllBytes(destinationPath);
            }
            catch (FileNotFoundException fe)
            {
                LogError("File not found", fe);
                throw new UserMessage("游戏实际上并没有在使用 DLL 预加载模式所提供的文件，您可以联系制作组以调查这个问题。");
            }
            catch (Exception e)
            {
                LogError("Failed to read file", e);
                throw new UserMessage("无法判断 DLL 预加载模式的功能状态，请确保日冕 Mod 客户端拥有足够的权限！");
            }

            if (!IsOurDll(PEImage.FromBytes(bytes), out _))
            {
                LogError("It's not our dll");
                throw new UserMessage("游戏实际上并没有在使用 DLL 预加载模式所提供的文件，您可以联系制作组以调查这个问题。");
            }

            try
            {
                File.Delete(destinationPath);
            }
            catch (Exception e)
            {
                LogError("Failed to delete file", e);
                throw new UserMessage("无法删除 DLL 预加载模式所使用的文件，请确保游戏不在运行且 Mod 客户端拥有足够的权限。");
            }

            // Captures destinationPath so every log line names the file involved.
            void LogError(string failure, Exception? e = null)
            {
                var trailing = e is null ? string.Empty : $": {e}";
                App.LogError($"{nameof(EnsureDSoundDllUninstalled)} - {destinationPath} - {failure}{trailing}");
            }
        }

        private static Task<string> GetDllDestinationPath()
        {
            // The path is read on the caller's thread and checked on the thread pool; an invalid
            // path faults the returned task with a UserMessage carrying the Info icon.
            var ra3Path = Models.AppData.RA3Instance.GamePath;
            return Task.Run(() =>
            {
                if (!Utils.Ra3Utils.IsRA3PathValid(ra3Path))
                {
                    App.Log($"Invalid RA3 Path detected when calling {nameof(GetDllDestinationPath)}: " + ra3Path);
                    throw new UserMessage("在启用 DLL 预加载模式之前，必须先设置一个有效的游戏路径", MessageBoxIcon.Info);
                }

                return Path.Combine(ra3Path, "Data", "dsound.dll");
            });
        }

        /// <summary>
        /// A file counts as ours when it has a resource directory with a version resource and an
        /// export named galnonorProxyDllDefinition.
        /// </summary>
        private static bool IsOurDll(PEImage image, [NotNullWhen(true)] out Version? dllVersion)
        {
            dllVersion = null;
            var resources = image.Resources;
            if (resources is null)
            {
                return false;
            }
            var versionInfo = VersionInfoResource.FromDirectory(resources);
            if (versionInfo is null)
            {
                return false;
            }

            // Set as soon as a version resource is found, even if the export check below then
            // returns false.
            dllVersion = versionInfo.FixedVersionInfo.FileVersion;

            return image.Exports?.Entries.Any(e => e.Name == "galnonorProxyDllDefinition") == true;
        }
    }
}
