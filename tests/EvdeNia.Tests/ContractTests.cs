/*
 * Checks the shared release-feed rules in process: ECDSA P-256 signatures checked against public
 * keys given as base64 SubjectPublicKeyInfo, version parsing and ordering, and which release of a
 * product a channel gets.
 */
using System.Security.Cryptography;
using EvdeNia.Contracts;
using Xunit;

namespace EvdeNia.Tests;

public sealed class ContractTests
{
    [Fact]
    public void VerifyAcceptsOnlyASignatureOfAGivenKey()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A second, unrelated key pair whose public key must not verify what signer signed.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());
        var data = ReleaseFeeds.PackageMessage("EvdeNia", "1.0.0", "AB", 1);
        var signature = Convert.ToBase64String(signer.SignData(data, HashAlgorithmName.SHA256));

        // Verify accepts the matching key, refuses another key, and returns false for a whitespace
        // signature rather than throwing; VerifyAny passes when any candidate verifies and fails
        // with an empty signature and no candidates.
        Assert.True(ReleaseFeeds.Verify([key], data, signature));
        Assert.False(ReleaseFeeds.Verify([Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())], data, signature));
        Assert.False(ReleaseFeeds.Verify([key], data, " "));
        Assert.True(ReleaseFeeds.VerifyAny([key], data, "bm90IGEgc2lnbmF0dXJl", ["", signature]));
        Assert.False(ReleaseFeeds.VerifyAny([key], data, "", null));
    }

    [Fact]
    public void VersionsDropBuildMetadataAndOnlyStrictlyNewerWins()
    {
        // ParseVersion drops everything after '+' and fills missing parts with 0; text that isn't
        // a version gives 0.0.0.0.
        Assert.Equal(new Version(1, 2, 3, 0), ReleaseFeeds.ParseVersion("1.2.3+build.7"));
        Assert.Equal(new Version(0, 0, 0, 0), ReleaseFeeds.ParseVersion("neu"));
        Assert.True(ReleaseFeeds.IsNewer("1.10.0", "1.9.0"));
        Assert.False(ReleaseFeeds.IsNewer("1.2", "1.2.0.0"));
    }

    static FeedProduct Product(params FeedRelease[] releases) => new("evdenia", "EvdeNia", "EvdeNia", "", "host", null, releases);

    static FeedRelease Release(string version, string? channel) => new(version, "p", "", 0, "", Channel: channel);

    [Fact]
    public void LatestForTakesBetaOrTheNewestStable()
    {
        // beta gets 2.0.0, the newest of all; stable gets 1.2.0, skipping the beta; a channel with
        // no matching release gives null.
        var product = Product(Release("1.0.0", null), Release("1.2.0", "stable"), Release("2.0.0", "beta"));
        Assert.Equal("2.0.0", product.LatestFor("beta")?.Version);
        Assert.Equal("1.2.0", product.LatestFor("stable")?.Version);
        Assert.Null(Product(Release("2.0.0", "beta")).LatestFor("nightly"));
    }
}
