using System.Text.Json;

namespace Galvaza.Shared.Json;

public static class JSonHelper
{
    public static readonly JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public static string SaveAsJson<T>(T value, JsonSerializerOptions options)
    {
        return JsonSerializer.Serialize(value, options);
    }

    /// <summary>
    /// A blank or unreadable body gives null, since some endpoints answer success with no body.
    /// </summary>
    public static T? LoadFromJson<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, Compact);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
