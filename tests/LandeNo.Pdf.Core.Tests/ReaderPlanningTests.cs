/*
 * Tests the reader's planning helpers. ReaderWorkScheduler orders queued work by priority, tracks
 * counts and handles cancellation and disposal. Pure calculators size render bitmaps, lay out
 * continuous pages, choose thumbnail windows, step zoom and plan splits and printing. The render
 * plan and the layout share the same 96/72 pixel scale and 16-pixel margins, so their numbers can
 * be cross-checked.
 */
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.Core.Tests;

public class ReaderPlanningTests
{
    /// <summary>
    /// A shared fit-width zoom used where the exact mode does not matter.
    /// </summary>
    private static readonly ReaderZoomState Width = new(ReaderZoomMode.FitWidth);

    [Fact]
    public async Task Work_scheduler_runs_most_urgent_first_and_skips_cancelled_work()
    {
        await using var scheduler = new ReaderWorkScheduler();
        var gate = new TaskCompletionSource();
        var order = new List<string>();
        // The blocker keeps the scheduler busy, so everything added later queues up. The loop
        // waits until the blocker has started.
        var blocker = scheduler.EnqueueAsync(ReaderWorkPriority.Search, async _ => { await gate.Task; return 0; }, CancellationToken.None);
        while (scheduler.Snapshot().ActivePriority is null) await Task.Delay(5);

        using var cancel = new CancellationTokenSource();
        Task<int> Add(ReaderWorkPriority priority, string name, CancellationToken token = default) =>
            scheduler.EnqueueAsync(priority, _ => { order.Add(name); return Task.FromResult(1); }, token);
        // Added from least to most urgent, so the recorded order can only come from priority
        // ordering.
        var tasks = new[] { Add(ReaderWorkPriority.ThumbnailBackground, "thumb"), Add(ReaderWorkPriority.NearbyPrefetch, "prefetch"), Add(ReaderWorkPriority.UserRequestedRerender, "user"), Add(ReaderWorkPriority.CurrentViewport, "viewport") };
        var cancelled = Add(ReaderWorkPriority.UserRequestedRerender, "cancelled", cancel.Token);
        // Cancelled while still queued, so its delegate never runs.
        cancel.Cancel();
        // The thrown exception must surface through the returned task.
        var failed = scheduler.EnqueueAsync<int>(ReaderWorkPriority.SourceBackground, _ => throw new IOException(), CancellationToken.None);
        gate.SetResult();

        await Task.WhenAll(tasks);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        await Assert.ThrowsAsync<IOException>(() => failed);
        Assert.Equal(["user", "viewport", "prefetch", "thumb"], order);
        var snapshot = scheduler.Snapshot();
        Assert.Equal(1, snapshot.CancelledBeforeExecution);
        // Six completions are the blocker, four named items and the failed one; the cancelled item
        // counts separately.
        Assert.Equal(6, snapshot.Completed);
    }

    [Fact]
    public async Task Disposed_scheduler_cancels_queued_work_and_refuses_new_work()
    {
        var scheduler = new ReaderWorkScheduler();
        // The running item only ends through its token, so disposal must cancel running as well as
        // queued work.
        var running = scheduler.EnqueueAsync(ReaderWorkPriority.Search, async token => { await Task.Delay(Timeout.Infinite, token); return 0; }, CancellationToken.None);
        var queued = scheduler.EnqueueAsync(ReaderWorkPriority.Search, _ => Task.FromResult(1), CancellationToken.None);
        await scheduler.DisposeAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued);
        // After disposal, EnqueueAsync throws at once instead of returning a faulted task.
        Assert.Throws<ObjectDisposedException>(() => { _ = scheduler.EnqueueAsync(ReaderWorkPriority.Search, _ => Task.FromResult(1), CancellationToken.None); });
    }

    [Fact]
    public void Render_plan_follows_zoom_mode_and_clamps_to_the_memory_budget()
    {
        // Points scale to pixels by 96/72: 612×792 at 100% gives 816×1056.
        var actual = ReaderRenderPlanner.Calculate(612, 792, 1000, 800, new(ReaderZoomMode.Custom, 100));
        Assert.Equal((816, 1056, 100d, false), (actual.PixelWidth, actual.PixelHeight, actual.EffectiveZoomPercent, actual.WasResourceClamped));
        // Fit width leaves 16 pixels on each side: 1000 − 32 = 968, and fit page gives 800 − 32 =
        // 768.
        Assert.Equal(968, ReaderRenderPlanner.Calculate(612, 792, 1000, 800, Width).PixelWidth);
        Assert.Equal(768, ReaderRenderPlanner.Calculate(612, 792, 1000, 800, new(ReaderZoomMode.FitPage)).PixelHeight);
        // Custom zoom is capped at 400%.
        Assert.Equal(400, ReaderRenderPlanner.Calculate(612, 792, 1000, 800, new(ReaderZoomMode.Custom, 1000)).EffectiveZoomPercent, 0);

        // A 5000-point page at 400% would exceed the bitmap budget, so the size is reduced to fit
        // 4 bytes per pixel within DefaultMaximumBitmapBytes and the plan reports the clamp.
        var clamped = ReaderRenderPlanner.Calculate(5000, 5000, 1000, 800, new(ReaderZoomMode.Custom, 400));
        Assert.True(clamped.WasResourceClamped);
        Assert.True(clamped.PixelWidth * (long)clamped.PixelHeight * 4 <= ReaderRenderPlanner.DefaultMaximumBitmapBytes);
        // A 32-pixel viewport leaves no width after both margins and is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => ReaderRenderPlanner.Calculate(612, 792, 32, 800, Width));
    }

    [Fact]
    public void Continuous_layout_stacks_pages_and_keeps_the_reading_position_across_zoom()
    {
        // Only page 1 is landscape; the other pages get 612×792, as the tops below show.
        var sizes = new Dictionary<int, PdfPageSize> { [1] = new(792, 612) };
        var layout = ContinuousPageLayout.Create(4, sizes, 1000, 800, new(ReaderZoomMode.Custom, 100));
        Assert.Equal(16, layout.GetPageTop(0));
        // Page 1 starts after the top margin, page 0's 1056-pixel height and a 20-pixel gap: 1092.
        Assert.Equal(16 + 1056 + 20, layout.GetPageTop(1));
        // Width is the widest page, landscape page 1 at 1056, plus both margins.
        Assert.Equal(1056 + 32, layout.Width, 0);
        Assert.Equal(0, layout.FindPrimaryVisiblePage(0, 800));
        Assert.Equal(1, layout.FindPrimaryVisiblePage(1100, 800));
        // The window starts with the primary page, then its neighbours, up to the given count.
        Assert.Equal([1, 0, 2], layout.GetRenderWindow(1100, 800, 1, 3));

        var anchor = layout.CaptureAnchor(1200, 800);
        Assert.Equal(1, anchor.PageIndex);
        var zoomed = ContinuousPageLayout.Create(4, sizes, 1000, 800, new(ReaderZoomMode.Custom, 200));
        var offset = zoomed.RestoreOffset(anchor, 800);
        // After zooming to 200%, the restored offset still shows the anchored page.
        Assert.Equal(1, zoomed.FindPrimaryVisiblePage(offset + 399, 2));
        // A zero page dimension is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => ContinuousPageLayout.Create(1, new Dictionary<int, PdfPageSize> { [0] = new(0, 1) }, 1000, 800, Width));
    }

    [Fact]
    public void Thumbnail_window_puts_visible_pages_first_then_neighbours()
    {
        // Visible pages 4 and 5 come first, then neighbours alternate outward: 3, 6, 2, 7.
        Assert.Equal([(4, true), (5, true), (3, false), (6, false), (2, false), (7, false)],
            ThumbnailWindowPlanner.Calculate(10, 4, 2).Select(x => (x.PageIndex, x.IsVisible)));
        // The neighbour range is clipped to the three-page document, and the last argument caps
        // the total count.
        Assert.Equal([0, 1, 2], ThumbnailWindowPlanner.Calculate(3, 0, 1, 5).Select(x => x.PageIndex));
        Assert.Equal(3, ThumbnailWindowPlanner.Calculate(10, 0, 10, 2, 3).Count);
        // Thumbnails are 132 pixels wide with height from the aspect ratio: 792 × 132 / 612 ≈
        // 170.8, rounded to 171.
        Assert.Equal((132, 171), ThumbnailWindowPlanner.CalculatePixelSize(612, 792));
        Assert.Throws<ArgumentOutOfRangeException>(() => ThumbnailWindowPlanner.Calculate(3, 3, 1));
    }

    [Fact]
    public void Zoom_controller_steps_from_the_drawn_zoom_and_a_resize_refreshes_only_fit_modes()
    {
        var zoom = new ReaderZoomController();
        // Zoom steps from the zoom actually drawn: 137.4 goes up to the 150 step and 150 down to
        // 125, with limits at 400 and 25.
        Assert.Equal(new ReaderZoomState(ReaderZoomMode.Custom, 150), zoom.ZoomIn(137.4));
        Assert.Equal(new ReaderZoomState(ReaderZoomMode.Custom, 125), zoom.ZoomOut(150));
        Assert.Equal(400, zoom.ZoomIn(400).CustomPercent);
        Assert.Equal(25, zoom.ZoomOut(25).CustomPercent);
        // A viewport resize refreshes the render only in fit modes.
        Assert.True(ReaderFitRefreshPolicy.ShouldRefreshAfterViewportResize(zoom.SetFitWidth(), true));
        Assert.False(ReaderFitRefreshPolicy.ShouldRefreshAfterViewportResize(zoom.SetActualSize(), true));
    }

    [Fact]
    public void Render_generation_changes_only_for_new_pages_or_zoom()
    {
        var tracker = new ReaderRenderGenerationTracker();
        Assert.True(tracker.Begin([1, 2], Width));
        // Same pages in any order, with duplicates, and the same zoom do not start a new
        // generation; a zoom change does.
        Assert.False(tracker.Begin([2, 1, 1], new ReaderZoomState(ReaderZoomMode.FitWidth)));
        Assert.True(tracker.Begin([2, 1], new ReaderZoomState(ReaderZoomMode.FitPage)));
        tracker.Invalidate();
        Assert.True(tracker.Begin([2, 1], new ReaderZoomState(ReaderZoomMode.FitPage)));
        // Three accepted Begin calls plus Invalidate give generation 4.
        Assert.Equal(4, tracker.Generation);
    }

    [Fact]
    public void Rotation_geometry_swaps_sides_on_odd_turns()
    {
        // Odd quarter turns swap width and height, and 270 degrees plus one turn wraps to 0.
        Assert.Equal(new PdfPageSize(792, 612), PageRotationGeometry.Apply(new(612, 792), -1));
        Assert.Equal(new PdfPageSize(612, 792), PageRotationGeometry.Apply(new(612, 792), 2));
        Assert.Equal(0, PageRotationGeometry.EffectiveDegrees(270, 1));
    }

    [Fact]
    public void Split_planner_builds_parts_and_reports_the_dialog_messages()
    {
        // Full-width semicolons, newlines and spaces around the dash are accepted; 1-based ranges
        // become zero-based indices and parts are numbered from 1.
        var ranges = PdfSplitPlanner.ByPageRanges(10, "1-3；5\n 8 - 10");
        Assert.Equal([[0, 1, 2], [4], [7, 8, 9]], ranges.Value.Parts.Select(p => p.ZeroBasedPageIndices));
        Assert.Equal([1, 2, 3], ranges.Value.Parts.Select(p => p.Sequence));
        // The last part holds the remainder.
        Assert.Equal([[0, 1, 2, 3], [4, 5, 6, 7], [8, 9]], PdfSplitPlanner.EveryNPages(10, 4).Value.Parts.Select(p => p.ZeroBasedPageIndices));
        Assert.Equal(3, PdfSplitPlanner.OnePagePerFile(3).Value.Parts.Count);

        string Message(Outcome<PdfSplitPlan, AppError> plan) => plan.Error.UserMessage;
        // Separators alone count as no range; overlap, reversed ranges, non-numbers and pages past
        // the count each have their own message.
        Assert.Equal("Enter at least one page range.", Message(PdfSplitPlanner.ByPageRanges(10, " ;, ")));
        Assert.Equal("Page ranges must not overlap.", Message(PdfSplitPlanner.ByPageRanges(10, "1-3, 3-4")));
        Assert.StartsWith("Invalid page range:", Message(PdfSplitPlanner.ByPageRanges(10, "4-2")));
        Assert.StartsWith("Invalid page range:", Message(PdfSplitPlanner.ByPageRanges(10, "a")));
        Assert.StartsWith("Page range ", Message(PdfSplitPlanner.ByPageRanges(10, "9-11")));
        Assert.Equal("Pages per file must be greater than zero.", Message(PdfSplitPlanner.EveryNPages(10, 0)));
        Assert.Equal("The PDF page count is invalid.", Message(PdfSplitPlanner.OnePagePerFile(0)));
    }

    [Fact]
    public void Print_selection_and_layout()
    {
        Assert.Equal([0, 1, 2], PdfPrintPageSelection.All(3).ZeroBasedPageIndexes);
        // Range takes inclusive 1-based bounds, while Current takes a zero-based index.
        Assert.Equal([1, 2, 3], PdfPrintPageSelection.Range(5, 2, 4).ZeroBasedPageIndexes);
        Assert.Equal([4], PdfPrintPageSelection.Current(5, 4).ZeroBasedPageIndexes);
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPrintPageSelection.Range(5, 4, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPrintPageSelection.Current(5, 5));

        // Printable sizes behave as hundredths of an inch: fitting 612×792 points into 425×1100
        // gives 425×550, centred at (1100 − 550)/2 = 275, and 425 at 600 dpi renders 2550 pixels
        // wide.
        var fit = PdfPrintLayoutPlanner.Calculate(612, 792, 425, 1100, 600, 600, PdfPrintScalingMode.FitPrintableArea);
        Assert.Equal((425, 550, 275), (fit.DestinationWidth, fit.DestinationHeight, fit.DestinationY));
        Assert.False(fit.IsClipped);
        Assert.Equal(2550, fit.RenderPixelWidth);
        // At actual size the page is 850 wide against 800 printable, so it is centred at −25 and
        // clipped.
        var actual = PdfPrintLayoutPlanner.Calculate(612, 792, 800, 1000, 600, 600, PdfPrintScalingMode.ActualSize);
        Assert.True(actual.IsClipped);
        Assert.Equal(-25, actual.DestinationX, 6);
        // 850 hundredths at 2400 dpi would need a huge bitmap, so the render size is capped to the
        // byte budget.
        var capped = PdfPrintLayoutPlanner.Calculate(612, 792, 850, 1100, 2400, 2400, PdfPrintScalingMode.ActualSize);
        Assert.True(capped.RenderPixelWidth * (long)capped.RenderPixelHeight * 4 <= PdfPrintLayoutPlanner.DefaultMaximumBitmapBytes);
    }
}
