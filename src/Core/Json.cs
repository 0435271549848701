using System.Text.Json;
using System.Text.Json.Serialization;

namespace SollaLin.Core;

/// <summary>One set of JSON rules for the files SollaLin saves and for what it sends the page.</summary>
public static class Json
{
    /// <summary>camelCase names and enum names as text, so the page and saved reports read "fail", not 2.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(object? obj) => JsonSerializer.Serialize(obj, Options);

    public static T? Deserialize<T>(string text) => JsonSerializer.Deserialize<T>(text, Options);

    /// <summary>Null when the file is missing or can't be read as a T, so a damaged file acts like no file.</summary>
    public static T? ReadFile<T>(string path)
    {
        try { return File.Exists(path) ? Deserialize<T>(File.ReadAllText(path)) : default; }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't read {Path.GetFileName(path)}: {ex.Message}");
            return default;
        }
    }

    /// <summary>Writes a temporary file first, so a crash mid-write never leaves half a file behind.</summary>
    public static void WriteFile(string path, object? obj)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Serialize(obj));
        File.Copy(tmp, path, overwrite: true);
        File.Delete(tmp);
    }
}
