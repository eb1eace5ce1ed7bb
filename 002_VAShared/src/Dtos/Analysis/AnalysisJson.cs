/*
 * Shared JSON settings: web defaults plus enums serialized as their names, not numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VAShared.Dtos.Analysis;

public static class AnalysisJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
