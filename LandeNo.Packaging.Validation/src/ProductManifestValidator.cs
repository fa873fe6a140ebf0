/*
 * Turns manifest JSON into a ProductManifest and checks it against fixed rules. Parse rejects
 * unknown JSON members and a null result. Validate runs every rule and collects each failure into
 * one error list, so callers see all problems at once.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace LandeNo.Packaging.Validation;
using LandeNo.ProductManifest.Contracts;
public sealed record ManifestValidation(bool IsValid, IReadOnlyList<string> Errors);
public static class ProductManifestValidator
{
  /// <summary>
  /// Web defaults give camelCase, case-insensitive property names, and Disallow makes Parse throw
  /// on any JSON property with no matching member.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
  private static readonly HashSet<string> AllowedModules = new() { "pdf.reader", "pdf.organize", "pdf.safe-save", "platform.recovery", "office.native-conversion", "image.to-pdf", "pdf.print", "security.entitlement" };
  private static readonly HashSet<string> AllowedWorkers = new() { "pdfium", "qpdf", "office-native" };
  public static ProductManifest Parse(string json) => JsonSerializer.Deserialize<ProductManifest>(json, Json) ?? throw new JsonException("Manifest is null.");
  public static ManifestValidation Validate(ProductManifest manifest)
  {
    var errors = new List<string>();
    if (manifest.SchemaVersion != 2) errors.Add("schemaVersion must be 2");
    // Needs 3 to 64 characters starting with a lowercase letter, so "ab" fails; a null id is
    // tested as empty and fails.
    if (!Regex.IsMatch(manifest.ProductId ?? "", "^[a-z][a-z0-9.-]{2,63}$")) errors.Add("productId is invalid");
    if (string.IsNullOrWhiteSpace(manifest.ProductName) || manifest.ProductName.Length > 80) errors.Add("productName is invalid");
    // Accepts 1.2.3, 1.2.3-dev or 1.2.3-rc2 but rejects leading zeros such as 01.2.3 and a suffix
    // of rc0.
    if (!Regex.IsMatch(manifest.ProductVersion ?? "", @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-(?:dev|rc[1-9][0-9]*))?$")) errors.Add("productVersion is invalid");
    if (manifest.Architecture != "win-x64") errors.Add("architecture must be win-x64");
    if (manifest.MinimumWindowsBuild != "26200") errors.Add("minimumWindowsBuild must match the verified Windows 11 25H2 release floor 26200");
    // A distinct count below the array length means a duplicate; matching is ordinal, so
    // "PDF.reader" fails the allow list.
    if (manifest.Modules.Distinct(StringComparer.Ordinal).Count() != manifest.Modules.Length || manifest.Modules.Any(x => !AllowedModules.Contains(x))) errors.Add("modules contain duplicates or unknown values");
    if (manifest.NativeWorkers.Distinct(StringComparer.Ordinal).Count() != manifest.NativeWorkers.Length || manifest.NativeWorkers.Any(x => !AllowedWorkers.Contains(x))) errors.Add("nativeWorkers contain duplicates or unknown values");
    if (manifest.Capabilities.Any(string.IsNullOrWhiteSpace)) errors.Add("capabilities contain an empty value");
    if (!Guid.TryParse(manifest.Installer.UpgradeCode, out _)) errors.Add("installer upgradeCode is invalid");
    return new ManifestValidation(errors.Count == 0, errors);
  }
}
