/*
 * Reads and toggles the LargeAddressAware flag in the PE file header of the game's
 * Data/ra3_1.12.game executable. Both public entry points first resolve that path through
 * GetGameExePath, which logs a missing directory or file and shows a message box only when not
 * silent; the check runs silently, the install does not. InstallPatch rewrites the header only
 * when the flag differs from the requested state, checks that at most one byte changed, keeps the
 * previous file as a backup and then writes the new bytes. Whatever happens, it reports the flag
 * as read back from disk.
 */
using Panuon.UI.Silver;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AsmResolver.PE;
using AsmResolver.PE.File;
using AsmResolver.IO;
using ARModLauncher.Properties;
using ARModLauncher.Utils;

namespace ARModLauncher.Models
{
    internal static class Game4GBPatchInstaller
    {
        public static bool CheckGamePatch(string gameBaseDirectory)
        {
            string? gameExe = GetGameExePath(gameBaseDirectory, true);
            if (gameExe != null)
            {
                return CheckPatch(gameExe);
            }
            return false;
        }

        public static bool InstallGamePatch(string gameBaseDirectory, bool isInstall)
        {
            string? gameExe = GetGameExePath(gameBaseDirectory, false);
            if (gameExe != null)
            {
                return InstallPatch(gameExe, isInstall);
            }
            return false;
        }

        public static bool CheckPatch(string path)
        {
            try
            {
                // The read runs on the thread pool while this call blocks on Result, so a failure
                // there arrives as an exception and lands in the catch below.
                byte[] file = Task.Run(() => FsUtils.SharedReadAllBytes(path)).Result;
                FileHeader fileHeader = PEFile.FromBytes(file).FileHeader;
                return fileHeader.Characteristics.HasFlag(Characteristics.LargeAddressAware);
            }
            catch (Exception ex)
            {
                App.LogError(ex.Message);
            }
            // Any failure to read or parse the file reports the flag as absent.
            return false;
        }

        public static bool InstallPatch(string path, bool isInstall)
        {
            try
            {
                byte[] file = Task.Run(() => FsUtils.SharedReadAllBytes(path)).Result;
                FileHeader fileHeader = PEFile.FromBytes(file).FileHeader;
                bool installed = fileHeader.Characteristics.HasFlag(Characteristics.LargeAddressAware);
                if (isInstall != installed)
                {
                    // The header is rewritten into this copy so that the untouched file array
                    // stays available for the comparison below.
                    var bytes = file.ToArray();
                    // The stream covers only the header's bytes in the copy, so writing the header
                    // cannot touch anything outside that range.
                    using (MemoryStream stream = new MemoryStream(bytes, (int)fileHeader.Offset, (int)fileHeader.GetPhysicalSize()))
                    {
                        string backupFile;
                        if (isInstall)
                        {
                            backupFile = "_4gb_unpatched.backup";
                            fileHeader.Characteristics |= Characteristics.LargeAddressAware;
                        }
                        else
                        {
                            backupFile = "_4gb_patched.backup";
                            fileHeader.Characteristics &= ~Characteristics.LargeAddressAware;
                        }
                        fileHeader.Write(new BinaryStreamWriter(stream));
                        // assert that only LAA flag is changed
                        int nMatches = bytes.TakeWhile((b, i) => b == file[i]).Count() + 1;
                        if (!bytes.AsSpan(nMatches).SequenceEqual(file.AsSpan(nMatches)))
                            throw new InvalidDataException("Patched game differs from original game!");
                        // The current executable is renamed to its name plus the suffix (for
                        // example ra3_1.12.game_4gb_unpatched.backup), replacing any earlier
                        // backup of the same name, before the new bytes are written.
                        File.Move(path, path + backupFile, true);
                        File.WriteAllBytes(path, bytes);
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogError(ex.Message);
                App.ShowMessageBox(Resources.Error_Patch4GBFailed, MessageBoxIcon.Error);
            }
            // Reads the file again, so the result reflects the state on disk even after a failure
            // or when nothing needed changing.
            return CheckPatch(path);
        }

        private static string? GetGameExePath(string gameBaseDirectory, bool silent)
        {
            if (!Directory.Exists(gameBaseDirectory))
            {
                App.LogError("Invalid game base directory: " + gameBaseDirectory);
                if (!silent)
                {
                    App.ShowMessageBox(string.Format(Resources.Error_InvalidGamePathArg, gameBaseDirectory), MessageBoxIcon.Error);
                }
                return null;
            }
            string path = Path.Combine(gameBaseDirectory, "Data", "ra3_1.12.game");
            if (!File.Exists(path))
            {
                App.LogError("1.12 executable not found: " + path);
                if (!silent)
                {
                    App.ShowMessageBox(string.Format(Resources.Error_InvalidGamePathArg, path), MessageBoxIcon.Error);
                }
                return null;
            }
            return path;
        }
    }
}
