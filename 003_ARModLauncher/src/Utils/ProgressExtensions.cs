using System;

namespace ARModLauncher.Utils;

internal static class ProgressExtensions {
    /// <summary>
    /// Passes a report on only when it differs from the previous one, so a download reporting the
    /// same percentage every second does not refresh the view each time.
    /// </summary>
    public static IProgress<int?> OnlyOnChanged(this IProgress<int?> progress) {
        var hasReported = false;
        int? last = null;
        return new SynchronousProgress<int?>(value => {
            if (hasReported && last == value)
                return;
            hasReported = true;
            last = value;
            progress.Report(value);
        });
    }

    /// <summary>
    /// Reports the prefix followed by the text (the prefixes end in a space), or the prefix alone
    /// for a null or empty text: "Updating " with "1.0MiB/s" gives "Updating 1.0MiB/s".
    /// </summary>
    public static IProgress<string?> WithPrefix(this IProgress<string> progress, string prefix) =>
        new SynchronousProgress<string?>(text => progress.Report(string.IsNullOrEmpty(text) ? prefix : prefix + text));

    /// <summary>
    /// Unlike Progress&lt;T&gt;, reports are handed on at once on the reporting thread; the wrapped
    /// progress decides where they end up.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T> {
        public void Report(T value) => handler(value);
    }
}
