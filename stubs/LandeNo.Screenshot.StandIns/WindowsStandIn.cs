// Test stand-ins for the Windows platform types the commerce sources create (CNG device key, DPAPI,
// registry rollback floor), which do not exist off Windows. They hand on to the commerce stub
// server's software key and in-memory protector and to the volatile rollback store.
using LandeNo.Commerce.StubServer;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using LandeNo.Security.Contracts;
using LandeNo.Security.Entitlements;

namespace LandeNo.Platform.Windows;

internal sealed class WindowsCngDeviceProofKeyProvider : IDeviceProofKeyProvider
{
    private static readonly SoftwareDeviceProofKeyProvider Keys = new();
    public ValueTask<IDeviceProofKey> OpenOrCreateAsync(string productId, CancellationToken token) => Keys.OpenOrCreateAsync(productId, token);
}

internal sealed class WindowsDpapiProtector : ILocalDataProtector
{
    private static readonly InMemoryDataProtector Protector = new();
    public Outcome<byte[], AppError> Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy) => Protector.Protect(plaintext, entropy);
    public Outcome<byte[], AppError> Unprotect(ReadOnlySpan<byte> data, ReadOnlySpan<byte> entropy) => Protector.Unprotect(data, entropy);
}

internal sealed class WindowsEntitlementRollbackStore(ILocalDataProtector protector, string subKey, string valueName) : IEntitlementRollbackStore
{
    private readonly VolatileEntitlementRollbackStore store = new();
    public Task<EntitlementRollbackCheckpoint?> LoadAsync(CancellationToken token) => store.LoadAsync(token);
    public Task<bool> SaveAsync(EntitlementRollbackCheckpoint checkpoint, CancellationToken token) => store.SaveAsync(checkpoint, token);
    public Task DeleteAsync(CancellationToken token) => store.DeleteAsync(token);
}
