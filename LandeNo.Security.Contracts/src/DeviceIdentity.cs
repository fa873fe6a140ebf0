using System.Text.Json.Serialization;

namespace LandeNo.Security.Contracts;

/// <summary>
/// Client-derived device identity. The field is named "device hash" at the UI boundary, but the
/// semantic value is the immutable, non-reversible, product-scoped subject calculated by the
/// top-level client or login abstraction and passed down to licensing.
/// </summary>
public sealed record DeviceIdentity(
    [property: JsonPropertyName("product_scoped_subject")] string ProductScopedSubject,
    [property: JsonPropertyName("source")] DeviceIdentitySource Source);
