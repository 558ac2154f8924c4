// Example of the issuer's side of the licence library. Every key here is a throwaway one made on
// the spot; the product's own keys are never used.
using System.Globalization;
using System.Security.Cryptography;
using DORVILOR.License;
using DORVILOR.License.Commands;
using DORVILOR.License.Releases;

using var owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var ownerPem = owner.ExportSubjectPublicKeyInfoPem();
var now = DateTime.UtcNow;

// 1. A month key, judged by a LicenseGuard built with the throwaway owner key.
var monthKey = LicenseToken.Create(owner, now.ToString("yyyy-MM", CultureInfo.InvariantCulture), ReleaseProducts.Mars);
var guard = new LicenseGuard(ReleaseProducts.Mars, new OneKeySource(monthKey), new MemoryLicenseCacheStore(), ownerPem);
var licence = await guard.CheckAsync();
Console.WriteLine($"Licence: allowed={licence.Allowed}; {licence.Reason}");

// 2. An operator asks for a permit with a request line; the owner issues it for that key.
using var operatorKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var line = OperatorExchange.RequestLine(DateTime.Now, operatorKey.ExportSubjectPublicKeyInfo()).Split('\t');
var request = OperatorExchange.TryParseRequest(line[1], line[2])!;
var permitText = OperatorPermit.Issue(owner, request.PublicKey, "Example operator", now.AddDays(-1), now.AddDays(30));
var permit = OperatorPermit.TryParse(permitText, owner)!;
Console.WriteLine($"Permit: row «{OperatorExchange.PermitLogin(request.KeyId)}», {permit.Name}, until {permit.NotAfterUtc:yyyy-MM-dd}");

// 3. The operator signs a command; a station verifies it and decides.
var time = now.ToString(CommandSignature.TimeFormat, CultureInfo.InvariantCulture);
var cell = CommandSignature.StatusCell(CommandSignature.Sign(operatorKey, permit, "0267", time, "restart"));
var verdict = CommandSignature.Verify(cell, "0267", time, "restart", owner);
var decision = CommandPolicy.Decide(verdict, requireSigned: true, DateTime.UtcNow, alreadyUsed: false);
Console.WriteLine($"Command: {verdict.State}; allow={decision.Allow}; {decision.Reason}");

// 4. The owner signs a release manifest; the program checks it.
var installer = "example installer"u8.ToArray();
var manifest = new ReleaseManifest
{
    Product = ReleaseProducts.Mars, Version = "1.0.0", File = "mars-1.0.0.exe",
    Sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(), Size = installer.Length,
    Date = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Changelog = "example",
};
var json = manifest.ToJsonBytes();
var error = ReleaseManifest.Check(json, ReleaseSignature.Sign(json, owner), ReleaseProducts.Mars, "1.0.0", out _, ownerPem);
Console.WriteLine($"Manifest: {error ?? "accepted"}");

/// <summary>Key source that answers with one key, in place of the Baserow table.</summary>
sealed class OneKeySource(string key) : IKeySource
{
    public Task<SourceResult> FetchAsync(CancellationToken ct) =>
        Task.FromResult(new SourceResult(SourceOutcome.Answered, [key], null, null));
}
