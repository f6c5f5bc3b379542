/*
 * Checks installed files against stored CRC-32C checksums and collects the paths that fail.
 * VerifyFiles runs two background passes over HashRecord sources, one over a fixed list of
 * required DLLs and one over an asynchronous sequence. Each record goes through VerifyFile, which
 * picks the expected value for the mode and compares it with ComputeChecksum. Failing paths land
 * in a shared Result, whose Good flag is true only when both failure lists are empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Models;
using ARModLauncher.Utils;

namespace ARModLauncher.Experimental;

internal static class IntegrityVerifier
{
  public enum Mode
  {
    Fast,
    Full
  }

  /// <summary>
  /// Holds one expected checksum per Mode; IsFileRequired decides whether a missing file fails or
  /// passes.
  /// </summary>
  public record HashRecord(string Path, uint FastHash, uint FullHash, bool IsFileRequired);

  public class Result
  {
    public bool Good => FailedDllHashes.IsEmpty() && FailedGalritraFiles.IsEmpty();
    public List<string> FailedDllHashes { get; } = new List<string>();
    public List<string> FailedGalritraFiles { get; } = new List<string>();
  }

  public static async Task<Result> VerifyFiles(Mode mode, CancellationToken cancel = default)
  {
    Result result = new Result();

    var coreTask = Task.Run(async () =>
    {
      // Records are checked one after another, so failures are listed in the order the records are
      // yielded.
      foreach (var hashRecord in GetHardCodedDllHashes())
      {
        if (!await VerifyFile(hashRecord, mode, cancel))
          result.FailedDllHashes.Add(hashRecord.Path);
      }
    }, cancel);

    Task.Run(async () =>
    {
      await foreach (var hashRecord in GetGalritraFileHashes())
      {
        if (!await VerifyFile(hashRecord, mode, cancel))
          result.FailedGalritraFiles.Add(hashRecord.Path);
      }
    }, cancel);

    await Task.WhenAll(coreTask);
    return result;
  }

  public static async Task<bool> VerifyFile(HashRecord record, Mode mode, CancellationToken cancel = default)
  {
    // A missing optional file passes, while a missing required one fails.
    if (!File.Exists(record.Path))
      return !record.IsFileRequired;

    // Any value outside the two defined modes throws NotSupportedException before the file is
    // opened.
    uint expected = mode switch
    {
      Mode.Fast => record.FastHash,
      Mode.Full => record.FullHash,
      _ => throw new NotSupportedException()
    };
    uint actual = await ComputeChecksum(record.Path, mode, cancel);
    App.Log($"file \"{record.Path}\" checksum : {actual}");

    return actual == expected;
  }

  public static async Task<uint> ComputeChecksum(string fileName, Mode mode, CancellationToken cancel = default)
  {
    using var stream = FsUtils.SharedReadFile(fileName);

    // Files under 64 MiB are always hashed whole, so a 10 MiB file gives the same checksum in
    // either mode; larger files are hashed whole only in Full mode.
    if (stream.Length < 64 * 1048576 || mode == Mode.Full)
    {
      byte[] currentRead = new byte[32 * 1048576];
      byte[] prevRead = new byte[32 * 1048576];

      uint checksum = 0;
      var len = await stream.ReadAsync(currentRead, cancel);

      // Double buffering: the next read into one buffer runs while the previous buffer is hashed.
      // For a 40 MiB file the first read fills 32 MiB, the loop hashes it while reading the last 8
      // MiB, and the final Append covers those 8 MiB.
      while (stream.Position < stream.Length)
      {
        (prevRead, currentRead) = (currentRead, prevRead);
        var readTask = stream.ReadAsync(currentRead, cancel);
        checksum = Force.Crc32.Crc32CAlgorithm.Append(checksum, prevRead, 0, len);
        len = await readTask;
      }
      return Force.Crc32.Crc32CAlgorithm.Append(checksum, currentRead, 0, len);
    }
    else
    {
      byte[] beginRead = new byte[32 * 1048576];
      byte[] endRead = new byte[32 * 1048576];

      var beginLen = await stream.ReadAsync(beginRead, cancel);

      // This branch runs only for files of at least 64 MiB, so seeking 32 MiB back from the end
      // never lands before the start, and the hashed head and tail do not overlap.
      stream.Seek(-endRead.Length, SeekOrigin.End);
      var taskEnd = stream.ReadAsync(endRead, cancel);

      uint checksum = Force.Crc32.Crc32CAlgorithm.Compute(beginRead, 0, beginLen);
      return Force.Crc32.Crc32CAlgorithm.Append(checksum, endRead, 0, await taskEnd);
    }
  }

  private static IEnumerable<HashRecord> GetHardCodedDllHashes()
  {
    yield return new(AppData.LuaPluginPath, 0x20815E53, 0x20815E53, true);

    // With a debugger attached, or Galritra.dll beside the executable, that copy is checked
    // instead of the one in bin.
    bool roadPlusDebug = Debugger.IsAttached || File.Exists(Path.Combine(AppData.ExeRoot, "Galritra.dll"));

    // Path.Combine skips the empty segment, which gives Galritra.dll directly under ExeRoot.
    string galritraPath = Path.Combine(AppData.ExeRoot, roadPlusDebug ? "" : "bin", "Galritra.dll");
    yield return new(galritraPath, 0xA4A7924F, 0xA4A7924F, true);

    string enhancerPath = Path.Combine(ProcessWrapper.ToolsPath, "EnhancerCorona.dll");
    yield return new(enhancerPath, 0x17702AC9, 0x17702AC9, true);
  }

  private static async IAsyncEnumerable<HashRecord> GetGalritraFileHashes()
  {
    await Task.CompletedTask;
    yield break;
  }
}
