/*
 * Tests the operator command chain with two P-256 keys created once for the class, one acting as
 * owner and one as operator. The tests cover issuing and parsing permits, signing and verifying a
 * command for a machine and send time, the states reported for damaged or mismatched envelopes,
 * how CommandPolicy weighs age, repeats and the signing requirement, and the request line an
 * operator sends to ask for a permit.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using DORVILOR.License.Commands;

namespace MARS.Tests.License;

public class CommandTests
{
    static readonly ECDsa Owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly ECDsa Operator = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Every permit starts here. Time falls a little over nine days later, so a 5-day permit has
    /// ended by then and a 30-day one has not.
    /// </summary>
    static readonly DateTime Start = new(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
    const string Time = "2026-05-10 10:00:00";

    /// <summary>
    /// The operator name is padded with a space and a tab, and the tests expect it back trimmed.
    /// </summary>
    static OperatorPermit Permit(int days) => OperatorPermit.TryParse(
        OperatorPermit.Issue(Owner, Operator.ExportSubjectPublicKeyInfo(), " Иван\t ", Start, Start.AddDays(days)), Owner)!;

    [Fact]
    public void IssuedPermitParsesBackOnlyWithTheOwnerKey()
    {
        var key = Operator.ExportSubjectPublicKeyInfo();
        var text = OperatorPermit.Issue(Owner, key, " Иван\t ", Start, Start.AddDays(30));

        var permit = OperatorPermit.TryParse(text, Owner)!;
        // Parsing with the owner key recovers the trimmed name, the key id derived from the
        // operator key, and both validity bounds exactly.
        Assert.Equal(("Иван", OperatorPermit.KeyIdOf(key), Start, Start.AddDays(30)),
            (permit.Name, permit.KeyId, permit.NotBeforeUtc, permit.NotAfterUtc));
        Assert.Equal(key, permit.PublicKey);
        // Parsing against the operator key instead of the owner's yields null. Issuing with the
        // end equal to the start throws.
        Assert.Null(OperatorPermit.TryParse(text, Operator));
        Assert.Throws<ArgumentException>(() => OperatorPermit.Issue(Owner, key, "Иван", Start, Start));
    }

    /// <summary>
    /// Every row signs the same "restart" command for machine 0267; only the verifier's arguments
    /// change. Spaces around the machine are accepted. A different command or machine gives
    /// BadSignature, and a 5-day permit that ended before the send time gives PermitExpired. The
    /// operator name is reported in every case.
    /// </summary>
    [Theory]
    [InlineData("0267", "restart", 30, CommandSignatureState.Valid)]
    [InlineData(" 0267 ", "restart", 30, CommandSignatureState.Valid)]
    [InlineData("0267", "shutdown", 30, CommandSignatureState.BadSignature)]   // altered command
    [InlineData("0300", "restart", 30, CommandSignatureState.BadSignature)]    // other machine
    [InlineData("0267", "restart", 5, CommandSignatureState.PermitExpired)]    // permit ended before the send time
    public void StationVerifiesTheSignedCommand(string machine, string command, int permitDays, CommandSignatureState expected)
    {
        var cell = CommandSignature.StatusCell(CommandSignature.Sign(Operator, Permit(permitDays), "0267", Time, "restart"));

        var verdict = CommandSignature.Verify(cell, machine, Time, command, Owner);

        Assert.Equal(expected, verdict.State);
        Assert.Equal("Иван", verdict.OperatorName);
    }

    [Fact]
    public void TheOtherFormOfTheSameSignatureKeepsItsId()
    {
        var envelope = CommandSignature.Sign(Operator, Permit(30), "0267", Time, "restart");
        var sig = OperatorPermit.UnB64(envelope[(envelope.LastIndexOf('.') + 1)..]);
        // The first 32 signature bytes stay. The last 32 become the parsed constant minus their
        // value, left-padded with zeros back to 32 bytes. The altered envelope must still verify
        // as Valid and report the same SignatureId as the original.
        var n = BigInteger.Parse("0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551", NumberStyles.HexNumber);
        var s = (n - new BigInteger(sig.AsSpan(32), isUnsigned: true, isBigEndian: true)).ToByteArray(isUnsigned: true, isBigEndian: true);
        var other = sig[..32].Concat(new byte[32 - s.Length]).Concat(s).ToArray();

        var first = CommandSignature.Verify(envelope, "0267", Time, "restart", Owner);
        var again = CommandSignature.Verify(envelope[..(envelope.LastIndexOf('.') + 1)] + OperatorPermit.B64(other), "0267", Time, "restart", Owner);

        Assert.Equal((CommandSignatureState.Valid, first.SignatureId), (again.State, again.SignatureId));
    }

    [Fact]
    public void CellsWithoutAGoodEnvelopeAreTold()
    {
        var envelope = CommandSignature.Sign(Operator, Permit(30), "0267", Time, "restart");
        CommandSignatureState State(string cell, string time = Time) => CommandSignature.Verify(cell, "0267", time, "restart", Owner).State;

        // The pending mark alone is Unsigned. A pending mark followed by junk, a last segment
        // replaced by "*", and a send time written in another format are Malformed. Verifying
        // against the operator key instead of the owner's gives BadPermit.
        Assert.Equal(CommandSignatureState.Unsigned, State(CommandSignature.PendingMark));
        Assert.Equal(CommandSignatureState.Malformed, State("pending KS1.abc.def"));
        Assert.Equal(CommandSignatureState.Malformed, State(envelope[..envelope.LastIndexOf('.')] + ".*"));
        Assert.Equal(CommandSignatureState.Malformed, State(CommandSignature.Sign(Operator, Permit(30), "0267", "10.05.2026", "restart"), "10.05.2026"));
        Assert.Equal(CommandSignatureState.BadPermit, CommandSignature.Verify(envelope, "0267", Time, "restart", Operator).State);
    }

    /// <summary>
    /// ageHours is how long before now the command was signed; a negative value puts it ahead of
    /// the clock. 10 hours ahead passes and 30 fails; 24 hours old passes and 8 days old fails; a
    /// repeat fails. Each of those refusals is flagged suspicious. Without required signing, an old
    /// valid command is allowed yet still flagged. An unsigned command is never flagged, and it is
    /// refused only when signing is required.
    /// </summary>
    [Theory]
    [InlineData(CommandSignatureState.Valid, 24, false, true, true, false)]
    [InlineData(CommandSignatureState.Valid, -10, false, true, true, false)]      // ahead within the skew
    [InlineData(CommandSignatureState.Valid, 8 * 24, false, true, false, true)]   // too old
    [InlineData(CommandSignatureState.Valid, -30, false, true, false, true)]      // ahead of the clock
    [InlineData(CommandSignatureState.Valid, 1, true, true, false, true)]         // repeat
    [InlineData(CommandSignatureState.Valid, 8 * 24, false, false, true, true)]   // too old, signing not required
    [InlineData(CommandSignatureState.Unsigned, 0, false, true, false, false)]    // unsigned, signing required
    [InlineData(CommandSignatureState.Unsigned, 0, false, false, true, false)]    // unsigned, not required
    public void PolicyDecides(CommandSignatureState state, int ageHours, bool alreadyUsed, bool requireSigned, bool allow, bool suspicious)
    {
        var now = new DateTime(2026, 5, 10, 10, 0, 0, DateTimeKind.Utc);
        var verdict = new CommandVerdict(state, "", "Иван", "AB12", null, now.AddHours(-ageHours), "ID");

        var decision = CommandPolicy.Decide(verdict, requireSigned, now, alreadyUsed);

        Assert.Equal((allow, suspicious), (decision.Allow, decision.Suspicious));
    }

    [Fact]
    public void RequestLineRoundTripsToTheOperatorKeyAndPermitLogin()
    {
        var key = Operator.ExportSubjectPublicKeyInfo();
        // The request line is split on tabs, and its second and third fields feed TryParseRequest.
        var parts = OperatorExchange.RequestLine(DateTime.Now, key).Split('\t');

        var request = OperatorExchange.TryParseRequest(parts[1], parts[2])!;

        Assert.Equal(OperatorPermit.KeyIdOf(key), request.KeyId);
        Assert.Equal(key, request.PublicKey);
        // A permit login built from a lower-cased key id still maps back to request.KeyId in its
        // original case.
        Assert.Equal(request.KeyId, OperatorExchange.KeyIdFromLogin(OperatorExchange.PermitLogin(request.KeyId.ToLowerInvariant())));
        // A request whose first space-separated part is swapped for sixteen zeros, with the key
        // part kept, does not parse.
        Assert.Null(OperatorExchange.TryParseRequest(parts[1], "0000000000000000 " + parts[2].Split(' ')[1]));
    }
}
