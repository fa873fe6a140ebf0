// Stand-in for WindowsSharedMemoryLeaseFactory (LandeNo.Platform.Windows) where named memory maps are not supported,
// as on Linux: each lease is a temporary file that the PDFium worker maps by its path (MapName).
using LandeNo.Pdf.EngineHost.Client;
using LandeNo.Pdf.EngineHost.Contracts;

namespace LandeNo.Pdf.EngineHost.Stubs;

public sealed class FileBackedSharedMemoryLeaseFactory : ISharedMemoryLeaseFactory
{
    public ISharedMemoryLease Create(int width, int height)
    {
        var stride = checked(width * 4);
        var capacity = checked((long)stride * height);
        var path = Path.Combine(Path.GetTempPath(), $"landeno-render-{Guid.NewGuid():N}.bgra");
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite))
        {
            file.SetLength(capacity);
        }

        return new Lease(new SharedBitmapPayload(path, capacity, width, height, stride, "BGRA32"));
    }

    private sealed class Lease(SharedBitmapPayload descriptor) : ISharedMemoryLease
    {
        public SharedBitmapPayload Descriptor { get; } = descriptor;

        public ReadOnlyMemory<byte> ReadPixels() => File.ReadAllBytes(Descriptor.MapName);

        public void Dispose() => File.Delete(Descriptor.MapName);
    }
}
