/*
 * Checks the relay approval flow and the store install gate. A plan is serialized with the shared
 * web options, signed over the verifier's signature input, then passed through Verify and
 * RequireOperationBinding. Each fault case changes one input, so the expected exception type shows
 * which check refuses it. The second class gives StoreInstallGate.Evaluate a fixed plan, devices,
 * adoption evidence and safety flags, and expects one eligibility and reason code for each state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace SharedUpdates.Tests;

public class ApprovalTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Sixty-four characters is the length of a SHA-256 hex digest; the upper-case A digest is
    /// matched in lower case further down.
    /// </summary>
    static readonly string Whole = new('A', 64), Manifest = new('B', 64);
    /// <summary>
    /// The plan is valid from one minute ago to one hour ahead, in StoreLan mode, with two approved
    /// targets; passing another store for the second target makes the plan span two stores.
    /// </summary>
    static RelayApprovalPlan Plan(string secondStore = "store-1") => new(1, "Utility", "op-1", "ap-1", Whole, Manifest, Now.AddMinutes(-1),
        Now.AddHours(1), RelayNetworkMode.StoreLan, [new("store-1", "node-1", "dev-1"), new(secondStore, "node-2", "dev-2")]);
    static byte[] Signed(byte[] json) => Keys.Sign(RelayApprovalVerifier.SignatureInput(json));

    [Fact]
    public void SignedApprovalVerifiesForAnApprovedDevice()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(Plan(), Web.Options);
        // The whole-package hash is given in lower case against the plan's upper case, so this
        // passes only if the verifier compares digests without regard to case.
        var plan = RelayApprovalVerifier.Verify(json, Signed(json), Keys.Authority, "Utility", "store-1", "node-2", "dev-2",
            Whole.ToLowerInvariant(), Manifest, Now);
        // Targets keeps the plan's order, so index 1 is the second approved device, the one this
        // call names.
        Assert.Equal("dev-2", RelayApprovalVerifier.RequireOperationBinding(plan, "op-1", "ap-1").Targets[1].ExistingDeviceId);
    }

    [Theory]
    [InlineData("tampered", typeof(UnauthorizedAccessException))]
    [InlineData("pkcs1-signature", typeof(UnauthorizedAccessException))]
    [InlineData("expired", typeof(InvalidDataException))]
    [InlineData("other-device", typeof(UnauthorizedAccessException))]
    [InlineData("cross-store-lan", typeof(InvalidOperationException))]
    [InlineData("duplicate-field", typeof(InvalidDataException))]
    [InlineData("other-operation", typeof(UnauthorizedAccessException))]
    public void ApprovalOutsideItsSignatureTimeOrScopeIsRefused(string fault, Type error)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(Plan(fault == "cross-store-lan" ? "store-2" : "store-1"), Web.Options);
        // The duplicate ProductId goes in before signing, so the signature is valid and the
        // refusal must come from reading the JSON, not from the signature check.
        if (fault == "duplicate-field") json = Encoding.UTF8.GetBytes("{\"ProductId\":\"Utility\"," + Encoding.UTF8.GetString(json).Substring(1));
        // A signature over the same input with PKCS#1 v1.5 padding must be refused, so only the
        // padding Keys.Sign uses is accepted.
        var signature = fault == "pkcs1-signature"
            ? Keys.Authority.SignData(RelayApprovalVerifier.SignatureInput(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : Signed(json);
        // Tampering happens after signing, so the bytes no longer match the signature.
        if (fault == "tampered") json = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(json).Replace("op-1", "op-2"));
        // Record.Exception returns null when nothing is thrown, which then fails IsType; the
        // expired case moves the clock to two hours ahead, past the plan's one-hour end.
        var exception = Record.Exception(() => RelayApprovalVerifier.RequireOperationBinding(
            RelayApprovalVerifier.Verify(json, signature, Keys.Authority, "Utility", "store-1", "node-2", fault == "other-device" ? "dev-9" : "dev-2",
                Whole, Manifest, fault == "expired" ? Now.AddHours(2) : Now), fault == "other-operation" ? "op-9" : "op-1", "ap-1"));
        Assert.IsType(error, exception);
    }
}

/// <summary>
/// Each state changes one input from a passing baseline, so only one gate fails and its reason code
/// is the one expected.
/// </summary>
public class InstallGateTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    static readonly RelayApprovedDevice Main = new("store-1", "node-1", "dev-1"), Standby = new("store-1", "node-2", "dev-2");
    static readonly RelayApprovalPlan Plan = new(1, "Utility", "op-1", "ap-1", new('A', 64), new('B', 64), Now.AddMinutes(-5), Now.AddHours(1),
        RelayNetworkMode.StoreLan, [Main, Standby]);
    /// <summary>
    /// Evidence from the standby, seen 30 seconds ago, with a lower-case package digest against the
    /// plan's upper-case one; the ready case expects all of it to pass.
    /// </summary>
    static readonly NodeAdoptionEvidence Healthy = new("store-1", "node-2", "dev-2", "Utility", "op-1", new('a', 64), new('B', 64), true, true, true, Now.AddSeconds(-30));

    [Theory]
    [InlineData("ready", true, "eligible-recheck-before-product-apply")]
    [InlineData("expired", false, "approval-expired")]
    [InlineData("cancelled", false, "operation-cancelled")]
    [InlineData("central-stale", false, "central-unconfirmed-receive-only")]
    [InlineData("no-rollback", false, "product-safety-unconfirmed")]
    [InlineData("newer-unhealthy", false, "standby-adoption-health-unconfirmed")]
    [InlineData("stale-health", false, "standby-health-stale")]
    [InlineData("other-package", false, "standby-identity-unconfirmed")]
    [InlineData("standby-is-main", false, "standby-approval-scope-mismatch")]
    public void InstallWaitsForEveryGate(string state, bool eligible, string reason)
    {
        var evidence = new List<NodeAdoptionEvidence> { state switch
        {
            "stale-health" => Healthy with { ObservedAt = Now.AddMinutes(-3) },
            "other-package" => Healthy with { PackageSha256 = new('C', 64) },
            _ => Healthy
        } };
        // A later observation at Now that reports unhealthy must outweigh the healthy one from 30
        // seconds earlier.
        if (state == "newer-unhealthy") evidence.Add(Healthy with { NormalHealth = false, ObservedAt = Now });
        // Only three flags vary: the second is cleared for central-stale, the third is set for
        // cancelled, and the last is cleared for no-rollback.
        var safety = new ProductInstallSafety(true, state != "central-stale", state == "cancelled", true, true, state != "no-rollback");
        // Passing Main as its own standby must fail the approval scope check rather than be
        // treated as a second device.
        var decision = StoreInstallGate.Evaluate(Plan, Main, [state == "standby-is-main" ? Main : Standby], evidence, safety,
            state == "expired" ? Now.AddHours(2) : Now);
        // Comparing the pair means a right eligibility with a wrong reason still fails.
        Assert.Equal((eligible, reason), (decision.Eligible, decision.ReasonCode));
    }
}
