// Stand-in for System.Management on non-Windows builds, where there is no WMI: the searcher answers
// "SELECT props|* FROM Class [WHERE a = b AND ...]" for a scope from the instances in the JSON file
// that WMI_REPOSITORY names ({"root\\cimv2": {"Win32_Battery": [{...}]}}). Strings, booleans and
// whole numbers (as int) are plain JSON; other CIM types are written {"uint32": 397568} or
// {"uint16[]": [10]}, so values come back typed as Windows gives them.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementScope(string path)
{
    public string Path { get; } = path;
}

public class ObjectQuery(string queryString)
{
    public string QueryString { get; } = queryString;
}

public class ManagementException(string message) : Exception(message);

public sealed class PropertyData(string name, object? value)
{
    public string Name { get; } = name;
    public object? Value { get; } = value;
}

public sealed class ManagementBaseObject(List<PropertyData> properties) : IDisposable
{
    public IReadOnlyList<PropertyData> Properties { get; } = properties;

    public void Dispose() { }
}

public sealed class ManagementObjectCollection(List<ManagementBaseObject> items) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public int Count => items.Count;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

public sealed class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : IDisposable
{
    private static readonly Regex Select = new(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private static readonly Regex Condition = new(@"^\s*(?<name>\w+)\s*=\s*(?<value>'(?:[^']|'')*'|\S+)\s*$");

    /// <summary>Throws ManagementException, as WMI does, for a scope or class the repository lacks or a query it can't read.</summary>
    public ManagementObjectCollection Get()
    {
        var m = Select.Match(query.QueryString);
        if (!m.Success) throw new ManagementException("Invalid query");
        var file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new ManagementException("The WMI repository isn't available.");
        using var doc = JsonDocument.Parse(File.ReadAllText(file));

        var scopeName = scope.Path.Replace(@"\\.\", "").Trim('\\');
        // A namespace is an object of classes; a note such as "_about" isn't one.
        var ns = Find(doc.RootElement, scopeName) is { ValueKind: JsonValueKind.Object } found ? found : throw new ManagementException("Invalid namespace " + scope.Path);
        var instances = Find(ns, m.Groups["cls"].Value) ?? throw new ManagementException("Invalid class " + m.Groups["cls"].Value);

        var conditions = m.Groups["where"].Success
            ? Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => Condition.Match(c)).ToList()
            : [];
        if (conditions.Any(c => !c.Success)) throw new ManagementException("Invalid query");
        var wanted = m.Groups["props"].Value.Trim() == "*" ? null : m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();

        var rows = new List<ManagementBaseObject>();
        foreach (var instance in instances.EnumerateArray())
        {
            var values = instance.EnumerateObject().ToDictionary(p => p.Name, p => Typed(p.Value), StringComparer.OrdinalIgnoreCase);
            if (!conditions.All(c => values.TryGetValue(c.Groups["name"].Value, out var v) && Matches(v, c.Groups["value"].Value))) continue;
            // Like WMI, a property asked for by name is there even when it has no value.
            rows.Add(new ManagementBaseObject(wanted is null
                ? values.Select(kv => new PropertyData(kv.Key, kv.Value)).ToList()
                : wanted.Select(n => new PropertyData(n, values.TryGetValue(n, out var v) ? v : null)).ToList()));
        }
        return new ManagementObjectCollection(rows);
    }

    private static JsonElement? Find(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
            ? obj.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;

    /// <summary>WQL compares strings without regard to case; TRUE and FALSE are booleans.</summary>
    private static bool Matches(object? value, string literal)
    {
        if (literal.StartsWith("'")) return value is string s && s.Equals(literal.Substring(1, literal.Length - 2).Replace("''", "'"), StringComparison.OrdinalIgnoreCase);
        if (bool.TryParse(literal, out var b)) return value is bool vb && vb == b;
        return value is not null && Convert.ToString(value, CultureInfo.InvariantCulture) == literal;
    }

    private static object? Typed(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => e.GetInt32(),
        JsonValueKind.Object when e.EnumerateObject().FirstOrDefault() is { Name: { } type } p => type switch
        {
            "uint8" => p.Value.GetByte(),
            "uint16" => p.Value.GetUInt16(),
            "uint32" => p.Value.GetUInt32(),
            "uint64" => p.Value.GetUInt64(),
            "sint64" => p.Value.GetInt64(),
            "uint16[]" => p.Value.EnumerateArray().Select(x => x.GetUInt16()).ToArray(),
            "string[]" => p.Value.EnumerateArray().Select(x => x.GetString()).ToArray(),
            _ => throw new ManagementException("Unknown type " + type),
        },
        _ => null,
    };

    public void Dispose() { }
}
