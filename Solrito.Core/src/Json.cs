using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Solrito.Core;
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        // Nulls are left out when writing, so the file keeps only what was set.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Returns null when the text is the JSON literal null.
    /// </summary>
    public static T? Read<T>(string text) => JsonSerializer.Deserialize<T>(text, Options);
}
