using System.Net;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Tests;

/// <summary>
/// The guards on what the plug-in downloads and writes to its log.
/// </summary>
public class SafetyTests
{
    [Theory]
    [InlineData("203.0.113.7", true)]
    [InlineData("2606:4700::1111", true)]
    [InlineData("64:ff9b::cb00:7107", true)]           // NAT64 around the public 203.0.113.7
    [InlineData("127.0.0.1", false)]
    [InlineData("0.0.0.0", false)]
    [InlineData("10.1.2.3", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("192.0.0.8", false)]
    [InlineData("198.18.0.1", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("169.254.169.254", false)]
    [InlineData("fe80::1", false)]
    [InlineData("fd00::1", false)]
    [InlineData("::ffff:10.1.2.3", false)]             // IPv4-mapped
    [InlineData("64:ff9b::a9fe:a9fe", false)]          // NAT64 around 169.254.169.254
    [InlineData("64:ff9b:1::cb00:7107", false)]        // NAT64 local use, even around a public address
    [InlineData("2002:a9fe:a9fe::1", false)]           // 6to4 around 169.254.169.254
    [InlineData("::a9fe:a9fe", false)]                 // IPv4-compatible
    [InlineData("2001:0:4136:e378::1", false)]         // Teredo
    public void IsPublicAddress_RefusesLocalPrivateLinkLocalAndWrappedAddresses(string address, bool expected)
    {
        Assert.Equal(expected, UrlSafety.IsPublicAddress(IPAddress.Parse(address)));
    }

    [Fact]
    public void CheckUrl_AcceptsOnlyPublicHttpsUrls()
    {
        Assert.Null(UrlSafety.CheckUrl("https://cdn.example.com/result.png?sig=1", null, out var uri));
        Assert.Equal("cdn.example.com", uri.Host);

        foreach (var (url, reason) in new[]
        {
            ("not a url", "valid absolute"),
            ("http://cdn.example.com/result.png", "https"),
            ("https://user:secret@cdn.example.com/", "user information"),
            ("https://localhost/result.png", "local address"),
            ("https://127.0.0.1/result.png", "non-public"),
            ("https://[::ffff:169.254.169.254]/latest/meta-data/", "non-public"),
        })
        {
            Assert.Contains(reason, UrlSafety.CheckUrl(url, null, out uri));
            Assert.Null(uri);
        }
    }

    [Fact]
    public void Redact_RemovesTheKeyTokensAndSignedUrlValues()
    {
        var text = LogRedactor.Redact(
            "Bearer my-key-123 sk_live_ABCDEFGHIJKLMNOP https://s3.example/a.png?X-Amz-Signature=abc123&size=2&token=t0k",
            "my-key-123");

        Assert.Equal(
            "Bearer [redacted-api-key] [redacted-api-key] https://s3.example/a.png?X-Amz-Signature=[redacted]&size=2&token=[redacted]",
            text);
        // A key too short to be one is not hunted through the text.
        Assert.Equal("a b", LogRedactor.Redact("a b", "a"));
        Assert.Equal(string.Empty, LogRedactor.Redact(null));
    }
}
