/*
 * Confines the commercial test service to a loopback root URL and per-profile folders under local
 * application data. The HTTP client is built from the checked URL, and profile names are checked
 * before they become path segments.
 */
namespace LandeNo.Screenshot.Commerce;

using System.Net.Http;

public sealed record LabConnection(string Environment, string ServiceUrl, string KeyId, string PublicKeySpki, string Profile);
public sealed record LabPolicy(int AmountFen=990, string Currency="CNY", string RefundPolicy="OWNER_PENDING", string TransferPolicy="OWNER_PENDING", bool PriceApproved=false);
public static class LabBoundary
{
    public static Uri Endpoint(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.AbsolutePath != "/" ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidDataException("商业验收服务必须使用本机 127.0.0.1 根地址。");
        return uri;
    }
    /// <summary>
    /// Turning off redirects and proxies keeps requests on the checked address.
    /// </summary>
    public static HttpClient Client(string url) => new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { BaseAddress = Endpoint(url), Timeout = TimeSpan.FromSeconds(8) };
    public static string ProfilePath(string profile)
    {
        // Allowing no '.', '/' or '\' means a profile cannot step out of the CommercialLab folder.
        if (profile.Length is < 1 or > 60 || profile.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new InvalidDataException("无效的商业验收配置名称。");
        return Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeNo", "Screenshot", "CommercialLab", profile]);
    }
}
