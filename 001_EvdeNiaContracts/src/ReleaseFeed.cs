namespace EvdeNia.Contracts;

using System.Security.Cryptography;

/// <summary>
/// Versioniertes Angebotsdokument: welche Produkte und Releases angeboten werden,
/// je mit Version, Quelle, Prüfsumme und Descriptor.
/// </summary>
/// <param name="SetupUrl">Adresse des gebündelten Setups.</param>
public sealed record ReleaseFeed(
    int Format,
    int MinSetupProtocol,
    DateTimeOffset IssuedAt,
    IReadOnlyList<FeedProduct> Products,
    string? SetupUrl = null,
    string? Name = null,
    IReadOnlyList<string>? PublicKeys = null)
{
    /// <summary>Zu einem bekannten Produktcode (z. B. <c>SIK</c>) das Angebot; sonst null.</summary>
    public FeedProduct? Find(string code) => Products.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Releases may mix channels. Ordering is by parsed version, so releases with equal or unparsable
/// versions keep their feed order among themselves.
/// </summary>
public sealed record FeedProduct(
    string Code,
    string Product,
    string Name,
    string Description,
    string Kind,
    FeedSiteDefaults? Site,
    IReadOnlyList<FeedRelease> Releases)
{
    /// <summary>Neuestes verfügbares Angebot: höchste Version über alle Kanäle.</summary>
    public FeedRelease? Latest => Releases.OrderByDescending(r => ReleaseFeeds.ParseVersion(r.Version)).FirstOrDefault();

    /// <summary>
    /// Neuestes Angebot für einen gewünschten Kanal. „beta" wählt das neueste Angebot
    /// überhaupt (<see cref="Latest"/>); jeder andere Wert wählt die neueste Veröffentlichung
    /// ohne Kanal oder mit Kanal „stable". Gibt es dort nichts, ist das Ergebnis null.
    /// </summary>
    public FeedRelease? LatestFor(string channel)
    {
        // Any channel other than "beta", including null-like values such as "" or a misspelling,
        // falls through to the stable filter. A release with a channel other than "stable" is then
        // never chosen, even if it is the only one.
        return string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase)
            ? Latest
            : Releases
                .Where(r => r.Channel is null || string.Equals(r.Channel, "stable", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => ReleaseFeeds.ParseVersion(r.Version))
                .FirstOrDefault();
    }
}

/// <param name="Path">Herkunft des Pakets.</param>
public sealed record FeedRelease(
    string Version,
    string Path,
    string Sha256,
    long Size,
    string Descriptor,
    string? Notes = null,
    DateTimeOffset? PublishedAt = null,
    string? Policy = null,
    string? Channel = null);

/// <summary>
/// Schlüssel und Prüfungen für Feed- und Paketsignaturen sowie Versionsvergleiche.
/// </summary>
public static class ReleaseFeeds
{
    /// <summary>
    /// Fester Ausstellerschlüssel.
    /// </summary>
    public static readonly IReadOnlyList<string> PublisherKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEe0gQokk3PR4OXjAoSMJl9groLznNMPrAkjAauEpo2Lwgx6s1Q12BtKKzuaetv6fDW4dOVIf1XrUZLD2TYZ0lUQ==",
    ];

    /// <summary>
    /// Host-seitige Signierschlüssel: zuerst der Host-Schlüssel, danach der Ausstellerschlüssel.
    /// </summary>
    public static readonly IReadOnlyList<string> HostKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEotUP52HOMROWA+9uazrnbYQOd00oFfLlHOnvfXkhksZS7dfB4Be+hSg0JwrAB90t8mLA3vtNwY3/EXysYknb2A==",
        PublisherKeys[0],
    ];

    /// <summary>
    /// Verifikation mit jedem bekannten Schlüssel — passt die gegebene Signatur zu keinem,
    /// wird jede der weiteren Signaturen aus <paramref name="more"/> versucht.
    /// </summary>
    public static bool VerifyAny(IEnumerable<string> publicKeys, byte[] data, string signature, IEnumerable<string>? more)
    {
        var keys = publicKeys.ToList();
        // The key list is materialized once so that every alternative signature is checked against
        // the same keys without enumerating the source again. A null "more" counts as no extra
        // signatures.
        return Verify(keys, data, signature) || (more ?? []).Any(s => Verify(keys, data, s));
    }

    /// <summary>Signierte Angebotsbytes für Paket-Downloads: <c>produkt|version|sha|size</c> — fixe Reihenfolge, SHA kleingeschrieben.</summary>
    public static byte[] PackageMessage(string product, string version, string sha256, long size) =>
        System.Text.Encoding.UTF8.GetBytes($"{product}|{version}|{sha256.ToLowerInvariant()}|{size}");

    /// <summary>
    /// Signaturprüfung (ECDSA mit SHA-256) gegen die übergebenen Schlüssel.
    /// Ohne übereinstimmenden Schlüssel gilt jede Antwort als ungültig.
    /// </summary>
    public static bool Verify(IEnumerable<string> publicKeys, byte[] data, string signatureBase64)
    {
        // An empty or whitespace signature is rejected before any key is tried, so the result is
        // false even for an empty key list.
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }

        foreach (var key in publicKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                // Each key is base64 text of a SubjectPublicKeyInfo. Surrounding whitespace is
                // trimmed before decoding, and a key that fails to decode or import is skipped
                // rather than failing the whole check.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Trim()), out _);
                if (ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256)) return true;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // unlesbarer Schlüssel — nächster Kandidat
            }
        }

        // This is also reached when the key list is empty.
        return false;
    }

    /// <summary>
    /// Versionsparsen: Build-Metadaten nach „+" werden abgeschnitten, fehlende Build- und
    /// Revisionsteile zählen als 0; unlesbare Versionen ergeben 0.0.0.0.
    /// </summary>
    public static Version ParseVersion(string? version)
    {
        var core = (version ?? "").Split('+', 2)[0].Trim();
        return Version.TryParse(core, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : new Version(0, 0, 0, 0);
    }

    /// <summary>Strikt neuerer Kandidat? (gleicher oder älterer: <c>false</c> — kein Zurückdowngraden).</summary>
    public static bool IsNewer(string candidate, string current) => ParseVersion(candidate) > ParseVersion(current);
}
