/*
 * Checks that Url splits an absolute address into scheme, host, domain, port, path and query, and
 * that ToString rebuilds it without the fragment. It also checks that SetUrl with an empty string
 * resets every part to null.
 */
using Telnedex.Common.Entities.Tracking;

namespace Telnedex.Tests;

public class UrlTests
{
    [Fact]
    public void SetUrl_parses_the_parts_and_clears_them_on_empty_input()
    {
        var url = new Url("https://example.com:8443/a/b?x=1&x=2#top");

        Assert.Equal("https", url.Scheme);
        Assert.Equal("example.com:8443", url.Host);
        Assert.Equal("example.com", url.Domain);
        Assert.Equal(8443, url.Port);
        Assert.Equal("/a/b", url.Path);
        Assert.Equal("?x=1&x=2", url.QueryString);
        // A repeated query key keeps all of its values, in order.
        Assert.Equal(["1", "2"], url.QueryItems["x"].ToArray());
        Assert.Equal("https://example.com:8443/a/b?x=1&x=2", url.ToString());

        url.SetUrl("");

        Assert.All(new object?[] { url.Scheme, url.Host, url.Domain, url.Port, url.Path, url.QueryString, url.QueryItems }, Assert.Null);
    }
}
