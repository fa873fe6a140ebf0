using System.Windows.Threading;
using LandeNo.OfficeNative.Client;
using LandeNo.Pdf.Domain;
using LandeNo.Pdf.Engine.Abstractions;

namespace LandeNo.PdfMaster.Windows;

/// <summary>
/// A document the PDFium worker has open: its last known state and the worker's handle for it.
/// </summary>
internal sealed record OpenedDocument(DocumentState State, EngineDocumentToken EngineToken);

/// <summary>
/// An Office conversion still running behind its placeholder tab. The flags record how far the
/// conversion got, so its cleanup removes only what it still owns.
/// </summary>
internal sealed class PendingOfficePreview(OfficePreviewArtifact artifact, CancellationTokenSource cancellation)
{
    public OfficePreviewArtifact Artifact { get; } = artifact;
    public CancellationTokenSource Cancellation { get; } = cancellation;
    public bool Closed { get; set; }
    public bool PlaceholderRemoved { get; set; }
    public bool AttachedToDocument { get; set; }
}

/// <summary>
/// An open Office preview: the temporary PDF's artifact, deleted when the document closes, and the
/// title the tab shows.
/// </summary>
internal sealed record OfficePreviewDocument(OfficePreviewArtifact Artifact, string Title);

internal sealed record PrintOperation(CancellationTokenSource Cancellation, Task Task);

internal sealed record SplitOperation(CancellationTokenSource Cancellation, Task Task);

/// <summary>
/// How an opened file is presented. Title replaces the file name in the tab; Reset records the
/// file in the recent list as a fresh user-opened file; RestoreAnnotations starts the recovery
/// journal that brings the document's edits back after a crash. A temporary preview turns both
/// off, since its file does not outlive the session.
/// </summary>
internal sealed record OpenPathPresentation(string? Title, bool Reset = true, bool RestoreAnnotations = true);

/// <summary>
/// Runs asynchronous shutdown work to completion from a synchronous event handler on the UI thread.
/// A nested dispatcher frame keeps pumping while it waits, so work that resumes on the UI thread
/// can still finish instead of deadlocking.
/// </summary>
internal static class AsyncShutdownBridge
{
    public static void Run(Func<Task> shutdown)
    {
        var task = shutdown();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            _ = task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        task.GetAwaiter().GetResult();
    }
}
