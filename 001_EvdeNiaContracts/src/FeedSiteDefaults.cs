/*
 * Holds one site's feed settings as an immutable record; only SiteCode must be given, and the rest
 * have defaults.
 */
namespace EvdeNia.Contracts;

/// <summary>
/// Records compare by value, so two instances are equal when all ten parameters match.
/// </summary>
public sealed record FeedSiteDefaults(
    string SiteCode,
    string Database = "none",
    string? DatabaseVariable = null,
    string? SetupHealth = null,
    bool Handoff = false,
    string Updates = "feed",
    string? HealthPath = null,
    int MemoryLimitMb = 1024,
    string? SetupPath = null,
    string? DomainPrefix = null);
