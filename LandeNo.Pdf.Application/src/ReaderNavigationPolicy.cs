/*
 * Holds a close sequence for an open document and a simple page cursor. CloseAsync goes through a
 * fixed order (ask about unsaved changes, save, clear recovery data, cancel pending work, close
 * the engine, release local state) and turns every failure into a status instead of letting
 * exceptions escape. DocumentPageNavigator keeps a zero-based current page inside the document's
 * page range.
 */
namespace LandeNo.Pdf.Application;

public sealed class DocumentCloseCoordinator
{
    public async Task<DocumentCloseStatus> CloseAsync(
        IDocumentCloseRuntime runtime,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        // Only a document with unsaved changes prompts; a clean one goes straight to cleanup.
        if (runtime.IsDirty)
        {
            DocumentCloseDecision decision;
            try
            {
                decision = runtime.PromptForDirtyDocument();
            }
            catch
            {
                return DocumentCloseStatus.CloseLifecycleFailed;
            }

            if (decision == DocumentCloseDecision.Cancel)
            {
                return DocumentCloseStatus.Cancelled;
            }
            // A decision that is neither Cancel nor Save skips the save and goes on to close
            // without keeping the changes.
            if (decision == DocumentCloseDecision.Save)
            {
                try
                {
                    if (!await runtime.SaveAsync(cancellationToken))
                    {
                        return DocumentCloseStatus.SaveFailed;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Every early return here comes before recovery cleanup, so recovery data is
                    // still present after a cancelled or failed save.
                    return DocumentCloseStatus.Cancelled;
                }
                catch
                {
                    return DocumentCloseStatus.SaveFailed;
                }
            }
        }

        try
        {
            // If recovery cleanup fails, the close stops before pending work is cancelled or the
            // engine is touched.
            if (!await runtime.ClearRecoveryAsync(cancellationToken))
            {
                return DocumentCloseStatus.RecoveryCleanupFailed;
            }
        }
        catch
        {
            return DocumentCloseStatus.RecoveryCleanupFailed;
        }

        try
        {
            runtime.CancelPendingWork();
        }
        catch
        {
            return DocumentCloseStatus.CloseLifecycleFailed;
        }

        bool closed;
        try
        {
            // Once pending work is cancelled, the engine close ignores the caller's token and
            // cannot be cut short by it.
            closed = await runtime.CloseEngineAsync(CancellationToken.None);
        }
        catch
        {
            closed = false;
        }

        try
        {
            // Local state is released even when the engine did not close. If this step throws,
            // CloseLifecycleFailed is returned in place of EngineCloseFailed.
            runtime.ReleaseLocalState();
        }
        catch
        {
            return DocumentCloseStatus.CloseLifecycleFailed;
        }

        return closed
            ? DocumentCloseStatus.Closed
            : DocumentCloseStatus.EngineCloseFailed;
    }
}

public sealed class DocumentPageNavigator
{
    public DocumentPageNavigator(int pageCount, int initialPageIndex = 0)
    {
        if (pageCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageCount));
        }
        if (initialPageIndex < 0 || initialPageIndex >= pageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(initialPageIndex));
        }
        PageCount = pageCount;
        CurrentPageIndex = initialPageIndex;
    }

    public int PageCount { get; }
    public int CurrentPageIndex { get; private set; }
    public bool CanMovePrevious => CurrentPageIndex > 0;
    public bool CanMoveNext => CurrentPageIndex < PageCount - 1;

    public int MovePrevious()
    {
        // At the first page this stays at 0 instead of throwing; MoveNext likewise stays on the
        // last page.
        return MoveTo(Math.Max(0, CurrentPageIndex - 1));
    }

    public int MoveNext()
    {
        return MoveTo(Math.Min(PageCount - 1, CurrentPageIndex + 1));
    }

    public int MoveTo(int zeroBasedPageIndex)
    {
        if (zeroBasedPageIndex < 0 || zeroBasedPageIndex >= PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(zeroBasedPageIndex));
        }
        CurrentPageIndex = zeroBasedPageIndex;
        return CurrentPageIndex;
    }
}
