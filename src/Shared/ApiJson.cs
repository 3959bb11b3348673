/*
 * Holds the one set of JSON options used everywhere: camelCase names, case-insensitive reading,
 * and null properties left out on write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sylavia.Shared;

/// <summary>API JSON 的编码与解码。</summary>
public static class ApiJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Decode<T>(string json)
    {
        // A JSON null decodes to null, which becomes a JsonException here, so callers never
        // receive null.
        return JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("empty JSON");
    }

    /// <summary>
    /// Compares node lists by their encoded text, so order and every field matter.
    /// </summary>
    public static bool SameNodes(IReadOnlyList<NodeConfig> a, IReadOnlyList<NodeConfig> b) =>
        Encode(a) == Encode(b);
}
