/*
 * Declares asynchronous, cancellable load, save and delete operations for a single stored
 * commercial state, taking no key.
 */
namespace LandeNo.Security.Contracts;

/// <summary>
/// Storage for <see cref="PublicCommercialState"/>.
/// </summary>
public interface IPublicCommercialStateStore
{
    /// <summary>
    /// The nullable result lets an implementation report that no state is stored.
    /// </summary>
    Task<PublicCommercialState?> LoadAsync(CancellationToken cancellationToken);
    Task<bool> SaveAsync(PublicCommercialState state, CancellationToken cancellationToken);
    Task DeleteAsync(CancellationToken cancellationToken);
}
