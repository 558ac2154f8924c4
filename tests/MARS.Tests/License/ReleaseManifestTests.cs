/*
 * Checks the gate for release manifests. A single mars 1.2.3 manifest is changed in one way per
 * case, then signed with a throwaway key or left unsigned. ReleaseManifest.Check must accept only
 * the untouched manifest; for every other case it must return a message containing the expected
 * fragment.
 */
using System.Security.Cryptography;
using System.Text;
using DORVILOR.License.Releases;

namespace MARS.Tests.License;

public class ReleaseManifestTests
{
    static readonly ECDsa Owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    [Theory]
    [InlineData("accepted", null)]
    [InlineData("unsigned", "нет подписи")]
    [InlineData("altered", "не сходится")]
    [InlineData("other product", "другого продукта")]
    [InlineData("other version", "выпущена")]
    [InlineData("bad sha256", "SHA-256")]
    [InlineData("file name with a path", "имя файла")]
    public void CheckAcceptsOnlyTheSignedManifestOfThisRelease(string change, string? error)
    {
        var m = new ReleaseManifest { Product = "mars", Version = "1.2.3", File = "mars-1.2.3.exe", Sha256 = new string('a', 64) };
        if (change == "other product") m.Product = "ktoid";
        if (change == "bad sha256") m.Sha256 = "abc";
        if (change == "file name with a path") m.File = "../mars-1.2.3.exe";
        var json = m.ToJsonBytes();
        // The signature is taken before the altered case edits the JSON, so the changed bytes no
        // longer match it.
        var signature = change == "unsigned" ? null : ReleaseSignature.Sign(json, Owner);
        if (change == "altered") json = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(json).Replace("1.2.3", "1.2.4"));

        // The test key's public PEM is passed in as the release key, so a correct signature counts
        // here.
        var result = ReleaseManifest.Check(json, signature, "mars", change == "other version" ? "1.2.4" : "1.2.3",
            out var accepted, Owner.ExportSubjectPublicKeyInfoPem());

        // On acceptance the result is null and the accepted manifest is returned through the out
        // parameter.
        if (error is null)
            Assert.Equal((null, "mars-1.2.3.exe"), (result, accepted?.File));
        else
            Assert.Contains(error, result);
    }
}
