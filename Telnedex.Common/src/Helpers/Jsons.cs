using System.Text.Json;

namespace Telnedex.Common.Helpers;

/// <summary>
/// System.Text.Json with the web defaults (camelCase, case-insensitive), the same ReadFromJsonAsync
/// uses, so text/plain and application/json bodies parse alike.
/// </summary>
public static class Jsons
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    public static T Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, Options);
    }
}
