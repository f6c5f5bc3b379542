using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ARModLauncher.Utils;

/// <summary>
/// Settings stored as one JSON file; <typeparamref name="T"/> is the deriving class, whose public properties form the
/// JSON keys.
/// </summary>
public class JSONSettings<T> where T : JSONSettings<T>, new()
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Writes this instance to <paramref name="path"/>, creating its folder first.
    /// </summary>
    public void Save(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(path, JsonSerializer.Serialize((T)this, _jsonOptions));
    }

    /// <summary>
    /// Reads the instance saved at <paramref name="path"/>; a missing file gives the defaults.
    /// </summary>
    public static T Load(string path)
    {
        if (!File.Exists(path))
        {
            return new T();
        }

        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), _jsonOptions) ?? new T();
    }

    /// <summary>
    /// Downloads and reads an instance from <paramref name="url"/>; null when the answer is empty.
    /// </summary>
    public static async Task<T?> DownloadFrom(string url)
    {
        using var client = new HttpClient();
        return await client.GetFromJsonAsync<T>(url, _jsonOptions);
    }
}
