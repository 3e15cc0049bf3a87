using System.Text.Json.Serialization;
using EvdeNia.Contracts;

namespace EvdeNia.Setup;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ReleaseFeed))]
[JsonSerializable(typeof(PackageDescriptor))]
[JsonSerializable(typeof(HostJson))]
[JsonSerializable(typeof(InstallProfile))]
internal sealed partial class SetupJson : JsonSerializerContext;
