using System.Text.Json;
using System.Text.Json.Serialization;
using EvdeNia.Contracts;

namespace EvdeNia.Setup;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ReleaseFeed))]
[JsonSerializable(typeof(PackageDescriptor))]
[JsonSerializable(typeof(HostJson))]
[JsonSerializable(typeof(InstallProfile))]
internal sealed partial class SetupJson : JsonSerializerContext;
