using System.Text.Json.Serialization;

namespace OsTerm.Data.Remote;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ReleaseDto))]
internal sealed partial class FeedJson : JsonSerializerContext
{
}
