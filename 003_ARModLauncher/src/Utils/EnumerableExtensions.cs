using System.Collections.Generic;
using System.Linq;

namespace ARModLauncher.Utils;

internal static class EnumerableExtensions {
    public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();
}
