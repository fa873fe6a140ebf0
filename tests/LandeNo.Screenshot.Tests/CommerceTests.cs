using System.Security.Cryptography;
using LandeNo.Screenshot.Commerce;
using LandeNo.Security.Contracts;

namespace LandeNo.Screenshot.Tests;

/// <summary>
/// An in-memory P-256 device key, for the key subject and the lab purchase flow.
/// </summary>
internal sealed class MemoryKeys : IDeviceProofKeyProvider
{
    private readonly Dictionary<string, ECDsa> keys = [];
    public ValueTask<IDeviceProofKey> OpenOrCreateAsync(string productId, CancellationToken token)
    {
        if (!keys.TryGetValue(productId, out var key)) keys[productId] = key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return ValueTask.FromResult<IDeviceProofKey>(new Key(key));
    }
    private sealed class Key(ECDsa key) : IDeviceProofKey
    {
        public string ProviderClass => "memory";
        public string PublicKeySpkiBase64Url => Base64Url.Encode(key.ExportSubjectPublicKeyInfo());
        public string ThumbprintSha256Base64Url => Base64Url.Encode(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        public byte[] Sign(ReadOnlySpan<byte> data) => key.SignData(data, HashAlgorithmName.SHA256);
        public void Dispose() { }
    }
}

public class CommerceTests
{
    [Fact]
    public void Lab_boundary_admits_only_the_loopback_root_and_plain_profile_names()
    {
        Assert.Equal(8787, LabBoundary.Endpoint("http://127.0.0.1:8787/").Port);
        foreach (var url in new[] { "http://localhost:8787/", "https://127.0.0.1/", "http://127.0.0.1/api/", "http://127.0.0.1/?a=1", "http://u:p@127.0.0.1/", "http://10.0.0.1/", "127.0.0.1" })
            Assert.Throws<InvalidDataException>(() => LabBoundary.Endpoint(url));
        Assert.EndsWith(Path.Combine("CommercialLab", "lab_1-a"), LabBoundary.ProfilePath("lab_1-a"));
        foreach (var profile in new[] { "", "..", "a/b", "a\\b", new string('a', 61) })
            Assert.Throws<InvalidDataException>(() => LabBoundary.ProfilePath(profile));
    }

    [Fact]
    public async Task Key_subject_is_stable_per_key_and_distinct_per_product()
    {
        var keys = new MemoryKeys();
        var subject = new KeySubjectProvider(keys);
        var first = await subject.GetAsync("landeno.screenshot", default);
        Assert.Equal(first, await subject.GetAsync("landeno.screenshot", default));
        Assert.Equal(DeviceIdentitySource.OsBoundPublicKeySubject, first.Source);
        Assert.NotEqual(first.ProductScopedSubject, (await subject.GetAsync("landeno.player", default)).ProductScopedSubject);
        Assert.NotEqual(first.ProductScopedSubject, (await new KeySubjectProvider(new MemoryKeys()).GetAsync("landeno.screenshot", default)).ProductScopedSubject);
    }
}
