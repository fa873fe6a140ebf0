/*
 * Keeps an ordered list of image file paths, limited to those MainShellWindow.IsSupportedImage
 * accepts and stored as full paths. Callers can append, remove or reorder entries by index, and
 * bad indexes return false instead of throwing.
 */
using System.IO;
using System.Windows;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using QRCoder;
using System.Windows.Controls;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;

namespace LandeNo.Pdf.UI.Wpf;

internal sealed class ImagePreviewOrderModel
{
    private readonly List<string> _paths;

    public ImagePreviewOrderModel(IEnumerable<string> paths)
    {
        _paths = paths
            .Where(MainShellWindow.IsSupportedImage)
            .Select(Path.GetFullPath)
            .ToList();
    }

    public IReadOnlyList<string> Paths => _paths;

    public void Add(IEnumerable<string> paths)
    {
        _paths.AddRange(paths
            .Where(MainShellWindow.IsSupportedImage)
            .Select(Path.GetFullPath));
    }

    public bool RemoveAt(int index)
    {
        // Casting to uint also rejects negative indexes, so -1 and Count both return false.
        if ((uint)index >= (uint)_paths.Count)
        {
            return false;
        }

        _paths.RemoveAt(index);
        return true;
    }

    public bool Move(int sourceIndex, int targetIndex)
    {
        if ((uint)sourceIndex >= (uint)_paths.Count
            || (uint)targetIndex >= (uint)_paths.Count
            || sourceIndex == targetIndex)
        {
            return false;
        }

        var value = _paths[sourceIndex];
        // Removing first shifts later items left, so targetIndex is the item's final position;
        // [A,B,C] with Move(0,2) gives [B,C,A].
        _paths.RemoveAt(sourceIndex);
        _paths.Insert(targetIndex, value);
        return true;
    }
}
