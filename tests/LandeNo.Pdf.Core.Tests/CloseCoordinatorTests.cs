/*
 * Tests the close sequence of DocumentCloseCoordinator through a fake runtime that records each
 * call into Steps and returns configurable results. The recorded order is prompt (only when
 * dirty), save, clear recovery, cancel pending work, close the engine, release local state. A
 * refusal or a failed save or cleanup stops the sequence with its own status. An engine failure
 * still ends with the release step.
 */
using LandeNo.Pdf.Application;

namespace LandeNo.Pdf.Core.Tests;

public class CloseCoordinatorTests
{
    /// <summary>
    /// Every member appends its name to Steps, so a test can assert both which steps ran and in
    /// what order.
    /// </summary>
    private sealed class Runtime : IDocumentCloseRuntime
    {
        public bool IsDirty { get; set; }
        public DocumentCloseDecision Decision { get; set; } = DocumentCloseDecision.Discard;
        public bool SaveResult { get; set; } = true;
        public bool ClearResult { get; set; } = true;
        public bool CloseResult { get; set; } = true;
        public List<string> Steps { get; } = [];
        public DocumentCloseDecision PromptForDirtyDocument() { Steps.Add("prompt"); return Decision; }
        public Task<bool> SaveAsync(CancellationToken c) { Steps.Add("save"); return Task.FromResult(SaveResult); }
        public Task<bool> ClearRecoveryAsync(CancellationToken c) { Steps.Add("clear"); return Task.FromResult(ClearResult); }
        public void CancelPendingWork() => Steps.Add("cancel");
        /// <summary>
        /// A failing engine close throws from the call itself instead of returning false, so the
        /// coordinator must catch a thrown exception here.
        /// </summary>
        public Task<bool> CloseEngineAsync(CancellationToken c) { Steps.Add("engine"); return CloseResult ? Task.FromResult(true) : throw new IOException(); }
        public void ReleaseLocalState() => Steps.Add("release");
    }

    /// <summary>
    /// A new coordinator per call keeps the cases independent of each other.
    /// </summary>
    private static Task<DocumentCloseStatus> Close(Runtime runtime) => new DocumentCloseCoordinator().CloseAsync(runtime, CancellationToken.None);

    [Fact]
    public async Task Dirty_document_is_saved_then_recovery_cleared_then_closed()
    {
        var runtime = new Runtime { IsDirty = true, Decision = DocumentCloseDecision.Save };
        Assert.Equal(DocumentCloseStatus.RecoveryCleaned, await Close(runtime));
        Assert.Equal(["prompt", "save", "clear", "cancel", "engine", "release"], runtime.Steps);
    }

    [Fact]
    public async Task A_failed_step_stops_the_close_and_keeps_recovery()
    {
        var cancelled = new Runtime { IsDirty = true, Decision = DocumentCloseDecision.Cancel };
        Assert.Equal(DocumentCloseStatus.Cancelled, await Close(cancelled));
        // Choosing Cancel ends the close right after the prompt, before any save or cleanup.
        Assert.Equal(["prompt"], cancelled.Steps);

        var saveFailed = new Runtime { IsDirty = true, Decision = DocumentCloseDecision.Save, SaveResult = false };
        Assert.Equal(DocumentCloseStatus.SaveFailed, await Close(saveFailed));
        // A failed save must leave recovery data in place, so clearing never runs.
        Assert.DoesNotContain("clear", saveFailed.Steps);

        // IsDirty defaults to false, so this runtime skips the prompt and the save and fails at
        // the recovery cleanup.
        Assert.Equal(DocumentCloseStatus.RecoveryCleanupFailed, await Close(new Runtime { ClearResult = false }));
    }

    [Fact]
    public async Task Engine_close_failure_still_releases_local_state()
    {
        var runtime = new Runtime { CloseResult = false };
        Assert.Equal(DocumentCloseStatus.EngineCloseFailed, await Close(runtime));
        // Local state is released even after the engine close throws.
        Assert.Equal("release", runtime.Steps[^1]);
    }
}
