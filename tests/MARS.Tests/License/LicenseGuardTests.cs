/*
 * Tests that the license guard lets the program run only with a key that is signed by the owner
 * key, covers the current month and names this product, and that it falls back to a cached key
 * when the key source cannot be reached. Each check builds a new guard over a test key source, a
 * cache store and a fixed local clock. The offline tests share one cache: they first run an online
 * check to fill it, then switch the source to unreachable and check again at a shifted local time.
 */
using System.Security.Cryptography;
using DORVILOR.License;

namespace MARS.Tests.License;

public class LicenseGuardTests
{
    const string Product = "mars";
    /// <summary>
    /// A single key pair serves the whole class: it signs the tokens, and its public half is the
    /// key the guard verifies against, so a token signed by any other key fails.
    /// </summary>
    static readonly ECDsa Owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly DateTime Online = new(2026, 5, 30, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// An unreachable answer carries no keys and no time; the text is only the reason the guard
    /// reports.
    /// </summary>
    static readonly SourceResult NoAnswer = new(SourceOutcome.Unreachable, [], null, "нет связи");

    /// <summary>Test key source: answers with whatever Result holds.</summary>
    sealed class Source(SourceResult result) : IKeySource
    {
        /// <summary>
        /// The field is public and writable so that a test can change the answer between two checks
        /// that use the same cache.
        /// </summary>
        public SourceResult Result = result;
        public Task<SourceResult> FetchAsync(CancellationToken ct) => Task.FromResult(Result);
    }

    /// <summary>
    /// Answered results carry the online time. The first test's local clock is a year earlier and
    /// the check is still allowed and online, so online checks must be judged by this time.
    /// </summary>
    static SourceResult Answer(params string[] keys) => new(SourceOutcome.Answered, keys, Online, null);

    /// <summary>
    /// Every call builds a new guard, so only the cache store passed in carries state from one
    /// check to the next. The lambda pins the guard's local clock.
    /// </summary>
    static Task<LicenseResult> Check(Source source, ILicenseCacheStore cache, DateTime localUtc) =>
        new LicenseGuard(Product, source, cache, Owner.ExportSubjectPublicKeyInfoPem(), () => localUtc).CheckAsync();

    [Fact]
    public async Task KeySignedByTheGuardsKeyIsAllowedAndCoverageRunsOnThroughTheNextMonth()
    {
        var r = await Check(new Source(Answer(LicenseToken.Create(Owner, "2026-05"), LicenseToken.Create(Owner, "2026-06", "ktoid, MARS"))),
            new MemoryLicenseCacheStore(), Online.AddYears(-1));

        Assert.True(r.Allowed, r.Reason);
        Assert.False(r.Offline);
        Assert.Equal("2026-06", r.Token!.Month); // on 30 May both keys cover now; the later-ending one is shown
        // Coverage ends at the start of the month after the later key, plus the overlap. For the
        // June key, that is the start of July plus MonthOverlap.
        Assert.Equal(LicenseToken.ParseMonth("2026-07") + LicenseConfig.MonthOverlap, r.KeysUntilUtc);
    }

    [Theory]
    [InlineData("2026-04", "*", true)]        // last month's key only
    [InlineData("2026-07", "*", true)]        // next month's key only
    [InlineData("2026-05", "ktoid", true)]    // key for another product
    [InlineData("2026-05", "*", false)]       // key signed by someone else
    public async Task OnlineWithoutAValidKeyForThisMonthAndProductIsRefused(string month, string products, bool byOwner)
    {
        // A separate key is created only for the foreign-signer case. A using declaration over
        // null is allowed, so the owner case disposes nothing.
        using var signer = byOwner ? null : ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var r = await Check(new Source(Answer(LicenseToken.Create(signer ?? Owner, month, products))), new MemoryLicenseCacheStore(), Online);

        Assert.False(r.Allowed);
        Assert.False(r.Offline);
    }

    [Fact]
    public async Task UnreachableSourceWithNoCacheIsRefused()
    {
        var r = await Check(new Source(NoAnswer), new MemoryLicenseCacheStore(), Online);

        Assert.False(r.Allowed);
        Assert.True(r.Offline);
    }

    [Theory]
    [InlineData(24, null)]                       // cached key used offline
    [InlineData(-0.5, null)]                     // clock back within the tolerance
    [InlineData(-2, "раньше уже виденного")]     // clock rolled back past the tolerance
    [InlineData(96, "кончился")]                 // cached May key ran out (2026-06-03 00:00)
    [InlineData(7 * 24 + 1, "дольше")]           // past the offline grace period
    public async Task OfflineTheCachedKeyIsJudgedAgainstTheLocalClock(double hoursAfterOnline, string? refusal)
    {
        var source = new Source(Answer(LicenseToken.Create(Owner, "2026-05")));
        var cache = new MemoryLicenseCacheStore();
        // This online check stores the May key and the last online time in the cache, which the
        // offline check after it has to rely on.
        Assert.True((await Check(source, cache, Online)).Allowed);
        source.Result = NoAnswer;

        // Traced in hours: +24 and −0.5 stay within the limits. −2 is before a time already seen,
        // beyond the tolerance. +96 is twelve hours past the May key's end. +169 is one hour past
        // seven days offline.
        var r = await Check(source, cache, Online.AddHours(hoursAfterOnline));

        Assert.True(r.Offline);
        Assert.Equal(refusal is null, r.Allowed);
        if (refusal is not null) Assert.Contains(refusal, r.Reason);
    }
}
