/*
 * Declares asynchronous load, save and delete of one cached entitlement; load may yield null and
 * save reports success as a bool.
 */
namespace LandeNo.Security.Entitlements;

public interface IEntitlementCache
{
    Task<CachedEntitlement?> LoadAsync(CancellationToken cancellationToken);
    Task<bool> SaveAsync(CachedEntitlement entitlement, CancellationToken cancellationToken);
    Task DeleteAsync(CancellationToken cancellationToken);
}
