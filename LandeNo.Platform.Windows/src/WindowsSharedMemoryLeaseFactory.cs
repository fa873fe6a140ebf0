using System.IO.MemoryMappedFiles;
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Platform.Windows;

/// <summary>
/// Each lease is a fresh named shared-memory section of Width × 4 × Height bytes that the PDFium
/// worker opens by name and renders BGRA32 pixels into; disposing the lease releases it.
/// </summary>
public sealed class WindowsSharedMemoryLeaseFactory : ISharedMemoryLeaseFactory
{
    public ISharedMemoryLease Create(int width, int height)
    {
        var stride = checked(width * 4);
        var capacity = checked((long)stride * height);
        var name = $"Local\\LandeNo.Pdf.Render.{Guid.NewGuid():N}";
        return new Lease(MemoryMappedFile.CreateNew(name, capacity, MemoryMappedFileAccess.ReadWrite), new SharedBitmapPayload(name, capacity, width, height, stride, "BGRA32"));
    }

    private sealed class Lease(MemoryMappedFile map, SharedBitmapPayload descriptor) : ISharedMemoryLease
    {
        public SharedBitmapPayload Descriptor { get; } = descriptor;

        public ReadOnlyMemory<byte> ReadPixels()
        {
            var pixels = new byte[checked((int)Descriptor.Capacity)];
            using var view = map.CreateViewAccessor(0, Descriptor.Capacity, MemoryMappedFileAccess.Read);
            view.ReadArray(0, pixels, 0, pixels.Length);
            return pixels;
        }

        public void Dispose() => map.Dispose();
    }
}
