/*
 * Immutable records hold optional install values. Every member defaults to null, so callers set
 * only the ones they need, and ports and ACME details sit in nested records.
 */
using System.Collections.Generic;

namespace EvdeNia.Contracts;

public sealed record InstallProfile(
    string? Root = null,
    string? Sql = null,
    string? GuiHost = null,
    InstallPorts? Ports = null,
    bool? Firewall = null,
    string? Language = null,
    InstallAcme? Acme = null,
    string? Proxy = null,
    IReadOnlyList<string>? ProxyBypass = null,
    InstallUpdates? Updates = null,
    IReadOnlyList<string>? Feeds = null);

/// <summary>
/// Each port is a nullable int, so null means unset rather than port zero.
/// </summary>
public sealed record InstallPorts(
    int? Agent = null,
    int? Http = null,
    int? Https = null,
    int? ProxyAdmin = null,
    int? SiteApi = null);

public sealed record InstallAcme(
    string? Directory = null,
    string? Email = null);
