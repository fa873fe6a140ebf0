/*
 * Tests the uninstall engine's staged run by driving it with a recording platform double. Each
 * platform call appends its name to Calls and can be made to throw at a chosen step. Engine.Run
 * receives the platform, the owned contract, the requested product id, the data mode and a
 * callback; the tests use the callback to capture the stage count and success flag at every
 * persist. The assertions cover stage names and statuses, the exact platform call order, refusals
 * that happen before any platform call, and failures that stop later stages and end with a failing
 * TRANSACTION stage.
 */
using System.ComponentModel;
using LandeNo.Uninstall;

namespace LandeNo.Uninstall.Tests;

/// <summary>Test double for the Windows platform: records each call and throws where told.</summary>
class FakePlatform : IOwnedPlatform
{
    public readonly List<string> Calls = new();
    public string? FailAt;
    public Exception Failure = new IOException("FAIL");
    /// <summary>
    /// SnapshotData returns this same instance, and the tests compare Verified against it to show
    /// the snapshot reaches Verify unchanged.
    /// </summary>
    public Dictionary<string, string> Data = new() { ["settings.json"] = "AB" };
    /// <summary>
    /// This stays null unless Verify runs, so a null value proves the run stopped before final
    /// verification.
    /// </summary>
    public (string Mode, Dictionary<string, string> Data)? Verified;
    public string Sid => "S-1-5-21-test";
    /// <summary>
    /// The name is recorded before the throw, so the failing call is always the last entry in
    /// Calls.
    /// </summary>
    void Step(string name) { Calls.Add(name); if (name == FailAt) throw Failure; }
    public void Validate(OwnedContract c) => Step("Validate");
    public void Shutdown(OwnedContract c) => Step("Shutdown");
    public Dictionary<string, string> SnapshotData(OwnedContract c) { Step("SnapshotData"); return Data; }
    public void RemoveApplication(OwnedContract c) => Step("RemoveApplication");
    public void RemoveData(OwnedContract c) => Step("RemoveData");
    public void RemoveProductRegistration(OwnedContract c) => Step("RemoveProductRegistration");
    public void RemoveArp(OwnedContract c) => Step("RemoveArp");
    public void RemoveShortcuts(OwnedContract c) => Step("RemoveShortcuts");
    public void VerifyRuntime(OwnedContract c) => Step("VerifyRuntime");
    public void Verify(OwnedContract c, string mode, Dictionary<string, string> data) { Step("Verify"); Verified = (mode, data); }
}

class EvidencePlatform : FakePlatform, IIdentityEvidence
{
    /// <summary>
    /// This overload reports one passing and one failing identity substage and then throws. The
    /// base Validate is never reached, so Calls stays empty.
    /// </summary>
    public void Validate(OwnedContract c, Action<Stage> evidence)
    {
        evidence(new Stage("IDENTITY_INSTALL_ROOT", "PASS", "Verified identity substage"));
        evidence(new Stage("IDENTITY_PAYLOAD_HASH", "FAIL", "ManifestPathException", Subcondition: "PAYLOAD_HASH", RelativePath: "LandeNo.Player.App.dll"));
        throw new ManifestPathException("PAYLOAD_HASH", "LandeNo.Player.App.dll");
    }
}

public class EngineTests
{
    static readonly OwnedContract Owned = OwnedContract.Player();
    /// <summary>
    /// This list is shared by every Run in a test, so persisted[^1] refers to the most recent run.
    /// </summary>
    readonly List<(int Stages, bool Success)> persisted = new();

    Result Run(FakePlatform p, string mode, string product = OwnedContract.PlayerId, OwnedContract? owned = null) =>
        Engine.Run(p, owned ?? Owned, product, mode, r => persisted.Add((r.Stages.Count, r.Success)));

    static string[] Names(Result r) => r.Stages.Select(s => s.Name + ":" + s.Status).ToArray();

    [Fact]
    public void DeleteRunsEveryStageInOrderAndPersistsEach()
    {
        var p = new FakePlatform();
        var r = Run(p, "DELETE");
        Assert.True(r.Success);
        Assert.Equal(new[] { "CONTEXT", "DATA_CHOICE", "PRODUCT_IDENTITY", "PROCESS_SHUTDOWN", "DATA_SNAPSHOT", "RUNTIME_PREFLIGHT", "SHORTCUT_CLEANUP",
            "APPLICATION_CLEANUP", "DATA_CLEANUP", "REGISTRY_PRODUCT_CLEANUP", "ARP_CLEANUP", "RUNTIME_CLEANUP", "FINAL_VERIFICATION" }.Select(n => n + ":PASS"), Names(r));
        // VerifyRuntime appears twice because both RUNTIME_PREFLIGHT and RUNTIME_CLEANUP call it.
        Assert.Equal(new[] { "Validate", "Shutdown", "SnapshotData", "VerifyRuntime", "RemoveShortcuts", "RemoveApplication", "RemoveData",
            "RemoveProductRegistration", "RemoveArp", "VerifyRuntime", "Verify" }, p.Calls);
        Assert.Equal(("DELETE", p.Data), p.Verified);
        // Each of the 13 stages is persisted unfinished, with counts 1 to 13, and a 14th persist
        // then carries the same 13 stages marked successful.
        Assert.Equal(Enumerable.Range(1, 13).Select(n => (n, false)).Append((13, true)), persisted);
        Assert.Equal(("S-1-5-21-test", "HKCU / Registry64"), (r.Sid, r.Registry));
    }

    [Fact]
    public void KeepNeverTouchesDataAndLogsTheSkip()
    {
        var p = new FakePlatform();
        var r = Run(p, "KEEP");
        Assert.True(r.Success);
        Assert.DoesNotContain("RemoveData", p.Calls);
        var skip = Assert.Single(r.Stages, s => s.Name == "DATA_CLEANUP");
        Assert.Equal("SKIPPED_WITH_REASON", skip.Status);
        Assert.Equal(("KEEP", p.Data), p.Verified);
    }

    [Fact]
    public void WrongProductOrModeIsRefusedBeforeThePlatformIsAsked()
    {
        var p = new FakePlatform();
        // All three runs share p, so an empty Calls list at the end shows that none of them
        // reached the platform.
        Assert.Equal(new[] { "CONTEXT:FAIL", "TRANSACTION:FAIL" }, Names(Run(p, "KEEP", "landeno.pdf-master")));
        // Changing the contract's own product id is refused at CONTEXT too, even though the
        // requested id is the player's.
        Assert.Equal(new[] { "CONTEXT:FAIL", "TRANSACTION:FAIL" }, Names(Run(p, "KEEP", owned: Owned with { ProductId = "landeno.other" })));
        var badMode = Run(p, "PURGE");
        Assert.Equal(new[] { "CONTEXT:PASS", "DATA_CHOICE:FAIL", "TRANSACTION:FAIL" }, Names(badMode));
        Assert.False(badMode.Success);
        Assert.Empty(p.Calls);
        Assert.False(persisted[^1].Success);
    }

    [Fact]
    public void IdentityRefusalStopsBeforeAnythingIsRemoved()
    {
        var p = new FakePlatform { FailAt = "Validate", Failure = new InvalidDataException("MARKER") };
        var r = Run(p, "DELETE");
        Assert.False(r.Success);
        Assert.Equal(new[] { "CONTEXT:PASS", "DATA_CHOICE:PASS", "PRODUCT_IDENTITY:FAIL", "TRANSACTION:FAIL" }, Names(r));
        Assert.Equal(new[] { "Validate" }, p.Calls);
        // Reason holds the exception's type name, not its "MARKER" message.
        Assert.Equal("InvalidDataException", r.Stages[2].Reason);
    }

    [Fact]
    public void IdentityEvidenceSubstagesAreLoggedAndPersistedAsTheyHappen()
    {
        var p = new EvidencePlatform();
        var r = Run(p, "KEEP");
        Assert.Equal(new[] { "CONTEXT:PASS", "DATA_CHOICE:PASS", "IDENTITY_INSTALL_ROOT:PASS", "IDENTITY_PAYLOAD_HASH:FAIL", "PRODUCT_IDENTITY:FAIL", "TRANSACTION:FAIL" }, Names(r));
        Assert.Equal(("PAYLOAD_HASH", "LandeNo.Player.App.dll"), (r.Stages[3].Subcondition, r.Stages[3].RelativePath));
        // The first four persists hold 1 to 4 stages, so each substage is saved as it is reported,
        // before PRODUCT_IDENTITY fails.
        Assert.Equal(new[] { 1, 2, 3, 4 }, persisted.Take(4).Select(x => x.Stages));
        Assert.Empty(p.Calls);
    }

    [Fact]
    public void FailingCleanupStageStopsLaterStagesAndRecordsTheWin32Error()
    {
        var p = new FakePlatform { FailAt = "RemoveApplication", Failure = new Win32Exception(32) };
        var r = Run(p, "DELETE");
        Assert.False(r.Success);
        // The last stage is TRANSACTION:FAIL, so the failed cleanup stage sits second from the
        // end, and its Win32Error carries the exception's native code.
        var fail = r.Stages[^2];
        Assert.Equal(("APPLICATION_CLEANUP", "FAIL", 32), (fail.Name, fail.Status, fail.Win32Error));
        Assert.Equal("RemoveApplication", p.Calls[^1]);
        // The failure stops the run before Verify, so no verification data is recorded.
        Assert.Null(p.Verified);
    }
}
