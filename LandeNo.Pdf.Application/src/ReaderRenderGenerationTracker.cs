/*
 * Tells whether a render request differs from the last one and counts the changes. Begin stores
 * the requested page set and zoom and raises Generation only when something changed, and
 * Invalidate forgets the stored request, so the next Begin counts as new.
 */
namespace LandeNo.Pdf.Application;

public sealed class ReaderRenderGenerationTracker
{
    private HashSet<int> _activePages = [];
    private ReaderZoomState? _activeZoom;

    public long Generation { get; private set; }

    public bool Begin(IReadOnlyList<int> pages, ReaderZoomState zoom)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Matching ignores order and duplicates, so pages [2, 1] and [1, 2, 2] at the same zoom
        // count as the same request.
        if (_activeZoom == zoom && _activePages.SetEquals(pages))
        {
            return false;
        }

        var requested = new HashSet<int>();
        foreach (var page in pages)
        {
            requested.Add(page);
        }
        _activePages = requested;
        _activeZoom = zoom;
        Generation++;
        return true;
    }

    public void Invalidate()
    {
        // Generation goes up here as well, so any number read earlier no longer equals the current
        // value.
        _activePages.Clear();
        _activeZoom = null;
        Generation++;
    }
}
