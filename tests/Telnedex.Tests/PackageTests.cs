/*
 * Integration tests that start a real host joined to the package through TelnedexHost and check
 * its behaviour end to end against RecordingApi. They cover id validation at startup, fetching and
 * caching of the tracker script, the SRI embed tag, forwarding of collected activities, body
 * checks and domain filtering, per-IP rate limiting and the CORS preflight. Each test starts its
 * own host, so API counters and recorded calls begin empty.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Telnedex.Common.Entities.Tracking;
using Telnedex.Common.Helpers;
using static Telnedex.Tests.TelnedexHost;

namespace Telnedex.Tests;

public class PackageTests
{
    [Theory]
    [InlineData("not-a-duid", PropertyId)]
    [InlineData(AccountId, "not-a-duid")]
    public void UseTelnedex_refuses_ids_that_are_not_duids(string accountId, string propertyId)
    {
        // The throw must come from Build, that is from AddTelnedex, the service build or
        // UseTelnedex, before any host is started.
        Assert.Throws<InvalidOperationException>(() => Build(Options(accountId: accountId, propertyId: propertyId), new RecordingApi()));
    }

    [Fact]
    public async Task Script_is_fetched_from_the_api_with_the_config_and_cached()
    {
        await using var host = await StartAsync();

        host.Api.JsStatus = HttpStatusCode.InternalServerError;
        // With the API failing, the endpoint still answers with a script that only warns. The
        // count of 2 checked later shows this failed fetch was not cached.
        Assert.StartsWith("console.warn(", await host.Client.GetStringAsync($"/{PropertyId}.js"));

        host.Api.JsStatus = HttpStatusCode.OK;
        var response = await host.Client.GetAsync($"/{PropertyId}.js");
        // The API body track('/pppppppppppppppppppppp'); gets its token replaced by PropertyId and
        // is prefixed with the window._dtc assignment. Serializing the member-less
        // TelnedexTrackerConfig gives {} here.
        Assert.Equal($"window._dtc = {{}};\n\ntrack('/{PropertyId}');", await response.Content.ReadAsStringAsync());
        // Even a cached script is sent with no-store, and it asks the browser for client hints,
        // marking the user-agent and platform hints as critical.
        Assert.True(response.Headers.CacheControl!.NoStore);
        Assert.True(response.Headers.Contains("Accept-CH"));
        Assert.Equal("Sec-CH-UA, Sec-CH-UA-Platform", response.Headers.GetValues("Critical-CH").Single());

        await host.Client.GetStringAsync($"/{PropertyId}.js");
        // Three script requests make two upstream fetches: the failed one and the first success.
        // The third is served from the cache.
        Assert.Equal(2, host.Api.JsRequests);
    }

    [Fact]
    public async Task Embed_takes_the_manifest_sri_of_the_served_script()
    {
        await using var host = await StartAsync();
        var httpClientFactory = host.App.Services.GetRequiredService<IHttpClientFactory>();
        var baseUrl = host.Client.BaseAddress!.ToString();

        // A manifest asked for while the API fails must not keep the warning script's hash.
        host.Api.JsStatus = HttpStatusCode.InternalServerError;
        await host.Client.GetStringAsync($"/{PropertyId}.json");
        host.Api.JsStatus = HttpStatusCode.OK;

        // The tag is built after the API recovers, so the expected integrity is the hash of the
        // script served now, not of the warning.
        var tag = await httpClientFactory.GetJsEmbedWithSriAsync(PropertyId, baseUrl);

        var sri = Bootstrap.ComputeSriHash(await host.Client.GetStringAsync($"/{PropertyId}.js"));
        Assert.Equal($"<script src=\"/{PropertyId}.js\" integrity=\"{sri}\" crossorigin=\"anonymous\"></script>", tag);
        // An id that fails the DUID check yields an empty string rather than a tag or an
        // exception.
        Assert.Equal(string.Empty, await httpClientFactory.GetJsEmbedWithSriAsync("not-a-duid", baseUrl));
    }

    [Theory]
    [InlineData("text/plain", "127.0.0.1", "127.0.0.1")]
    [InlineData("application/json", "[::1]", "::1")]
    public async Task Collect_forwards_the_activity_with_the_request_headers_and_ip(string contentType, string clientAddress, string recordedIp)
    {
        await using var host = await StartAsync();
        var request = new HttpRequestMessage(HttpMethod.Post, $"{host.App.Urls.First(url => url.Contains(clientAddress))}/{PropertyId}")
        {
            Content = new StringContent("{\"event\":\"click\",\"request\":{\"headers\":{\"x-sent\":\"1\"}}}", System.Text.Encoding.UTF8, contentType)
        };
        request.Headers.Referrer = new Uri("https://site.test/page");
        request.Headers.Add("X-Custom", "Value");
        request.Headers.Host = "127.0.0.1";

        // Accepted only means queued; forwarding happens later in the background worker, which is
        // why NextCollectAsync waits for it.
        Assert.Equal(HttpStatusCode.Accepted, (await host.Client.SendAsync(request)).StatusCode);

        var (forwarded, body) = await host.Api.NextCollectAsync();
        var activity = Jsons.Deserialize<TrackedActivityBase>(body);
        Assert.Equal(HttpMethod.Post, forwarded.Method);
        // The account and property ids travel as the id and pid query parameters.
        Assert.Equal($"/v1/collect?id={AccountId}&pid={PropertyId}", forwarded.RequestUri!.PathAndQuery);
        Assert.Equal("click", activity.Event);
        Assert.Equal(recordedIp, activity.Request.IpAddress);
        Assert.Equal("Value", activity.Request.Headers["x-custom"]);
        // The headers in the posted JSON are replaced by the real request headers, so x-sent from
        // the body is absent.
        Assert.DoesNotContain("x-sent", activity.Request.Headers.Keys);
        // Referer was sent but is dropped, checked without regard to case.
        Assert.DoesNotContain(activity.Request.Headers.Keys, key => key.Equals("referer", StringComparison.OrdinalIgnoreCase));

        // A GET to the collect path is accepted as well.
        Assert.Equal(HttpStatusCode.Accepted, (await host.Client.GetAsync($"/{PropertyId}")).StatusCode);
    }

    [Fact]
    public async Task Collect_refuses_bad_bodies_and_skips_hosts_outside_the_domain()
    {
        await using var host = await StartAsync();
        var foreign = new HttpRequestMessage(HttpMethod.Post, $"/{PropertyId}") { Content = new StringContent("{\"event\":\"foreign\"}") };
        foreign.Headers.Host = "other.test";

        // Both invalid JSON and a JSON null are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostAsync("{not json")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostAsync("null")).StatusCode);
        // A host outside the domain still gets Accepted, but the assertion below shows it is not
        // forwarded.
        Assert.Equal(HttpStatusCode.Accepted, (await host.Client.SendAsync(foreign)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await host.PostAsync("{\"event\":\"local\"}")).StatusCode);

        // The queue is first in, first out, so the first forwarded activity shows nothing earlier was queued.
        Assert.Equal("local", Jsons.Deserialize<TrackedActivityBase>((await host.Api.NextCollectAsync()).Body).Event);
    }

    [Fact]
    public async Task Collect_is_rate_limited_per_ip()
    {
        // Three requests per IP with no waiting slots, so the fourth is rejected at once instead
        // of queued.
        await using var host = await StartAsync(Options(rateLimitRequestsPerIp: 3, rateLimitQueueMaxCountPerIp: 0));

        for (var i = 0; i < 3; i++)
            Assert.Equal(HttpStatusCode.Accepted, (await host.PostAsync("{}")).StatusCode);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await host.PostAsync("{}")).StatusCode);
    }

    [Fact]
    public async Task Cors_preflight_echoes_the_origin()
    {
        // CORS handling is opt-in through UseCorsPolicy.
        await using var host = await StartAsync(Options(useCorsPolicy: true));
        var preflight = new HttpRequestMessage(HttpMethod.Options, $"/{PropertyId}");
        preflight.Headers.Add("Origin", "https://site.test");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");

        var response = await host.Client.SendAsync(preflight);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        // The origin is echoed back exactly rather than answered with a wildcard.
        Assert.Equal("https://site.test", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }
}
