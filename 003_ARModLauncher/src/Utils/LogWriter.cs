/*
 * Appends timestamped, categorised lines to one log file. Writes from several threads are
 * serialised through a lock, and write errors are swallowed so logging never throws to its
 * callers.
 */
using System.Diagnostics;
using System.IO;

namespace ARModLauncher.Utils;

public class LogWriter {

    private readonly StreamWriter? _logWriter;
    private readonly object _lock = new();
    private readonly Stopwatch _watch = Stopwatch.StartNew();

    public LogWriter(string path) {

        // FileMode.Create truncates an existing log; FileShare.ReadWrite lets other readers open
        // the file while it is being written.
        var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        _logWriter = new StreamWriter(fs) {
            AutoFlush = true,
        };
    }

    public void Info(string line) => WriteLine("INFO", line);
    public void Error(string line) => WriteLine("ERROR", line);
    public void GameDebug(string line) => WriteLine("RA3DEBUG", line);
    public void Return() => RawWriteLine(string.Empty);

    /// <summary>
    /// Produces lines such as "00:00:01.5000000|[INFO] started", where the time is measured from
    /// construction.
    /// </summary>
    public void WriteLine(string category, string line) => RawWriteLine($"{_watch.Elapsed:c}|[{category}] {line}");

    private void RawWriteLine(string line) {
        lock (_lock) {
            try {
                _logWriter?.WriteLine(line);
            } catch {
                // 忽略
            }
        }
    }
}
