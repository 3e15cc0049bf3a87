using System.Text.Json.Serialization;
using System.Text.Json;

namespace EvdeNia.Contracts;

/// <summary>
/// The product's updates contract.
/// </summary>
public sealed record InstallUpdates(
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("enabled")] bool? Enabled = null,
    [property: JsonPropertyName("channel")] string? Channel = null);
