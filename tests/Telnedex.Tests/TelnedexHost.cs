/*
 * RecordingApi stands in for the HTTP handler behind TelnedexHttpClientService, so package calls
 * to the API stay in the process and can be inspected. TelnedexHost builds a
 * Production-environment app on ephemeral IPv4 and IPv6 loopback ports, starts it and gives tests
 * a client bound to the IPv4 listener. Options builds package settings with defaults that tests
 * override by name. Build can be called alone to test startup failures.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telnedex.Services;

namespace Telnedex.Tests;

/// <summary>
/// Plays the Telnedex API: answers GET /v1/js with a script holding the PropertyId token and records
/// each POST /v1/collect.
/// </summary>
public sealed class RecordingApi : HttpMessageHandler
{
    /// <summary>
    /// The channel is unbounded, so recording never waits. Tests take entries in arrival order
    /// through NextCollectAsync.
    /// </summary>
    private readonly Channel<(HttpRequestMessage Request, string Body)> _collected = Channel.CreateUnbounded<(HttpRequestMessage, string)>();

    /// <summary>
    /// Lets a test switch the script fetch to a failure status mid-run; the body is the same either
    /// way.
    /// </summary>
    public HttpStatusCode JsStatus { get; set; } = HttpStatusCode.OK;
    public int JsRequests { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Any path other than /v1/js is treated as a collect call and recorded.
        if (request.RequestUri!.AbsolutePath == "/v1/js")
        {
            JsRequests++;
            // The run of 22 p characters is the token the package replaces with the PropertyId.
            return new HttpResponseMessage(JsStatus) { Content = new StringContent("track('/pppppppppppppppppppppp');") };
        }

        await _collected.Writer.WriteAsync((request, await request.Content!.ReadAsStringAsync(cancellationToken)), cancellationToken);
        return new HttpResponseMessage(HttpStatusCode.Accepted);
    }

    public async Task<(HttpRequestMessage Request, string Body)> NextCollectAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Throws OperationCanceledException if nothing is forwarded within ten seconds, so a test
        // fails instead of hanging.
        return await _collected.Reader.ReadAsync(timeout.Token);
    }
}

/// <summary>
/// A host app on a loopback port that joins the package with AddTelnedex and UseTelnedex.
/// </summary>
public sealed class TelnedexHost : IAsyncDisposable
{
    /// <summary>
    /// Both ids are 22 characters of letters, digits, '_' and '-', so they pass the DUID check.
    /// </summary>
    public const string AccountId = "Account_Id-0123456789a";
    public const string PropertyId = "Property_Id-0123456789";

    public RecordingApi Api { get; }
    public WebApplication App { get; }
    public HttpClient Client { get; }

    public static TelnedexPackageOptions Options(string domain = "127.0.0.1", string accountId = AccountId, string propertyId = PropertyId,
        bool useCorsPolicy = false, int rateLimitRequestsPerIp = 60, int rateLimitQueueMaxCountPerIp = 5) => new()
    {
        AccountId = accountId,
        PropertyId = propertyId,
        Domain = domain,
        TelnedexApiUrl = "https://api.test",
        UseCorsPolicy = useCorsPolicy,
        RateLimitRequestsPerIp = rateLimitRequestsPerIp,
        RateLimitQueueMaxCountPerIp = rateLimitQueueMaxCountPerIp
    };

    private TelnedexHost(WebApplication app, RecordingApi api)
    {
        App = app;
        Api = api;
        // The client always targets the IPv4 listener. Tests that need IPv6 build absolute URLs
        // from App.Urls.
        Client = new HttpClient { BaseAddress = new Uri(app.Urls.First(url => url.Contains("127.0.0.1"))) };
    }

    public static WebApplication Build(TelnedexPackageOptions options, RecordingApi api)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        // Port 0 lets the system choose free ports. App.Urls shows the bound ones once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0", "http://[::1]:0");
        builder.Logging.ClearProviders();
        builder.AddTelnedex(options);
        // Points the package's typed client at the fake API instead of the network.
        builder.Services.AddHttpClient<TelnedexHttpClientService>().ConfigurePrimaryHttpMessageHandler(() => api);

        var app = builder.Build();
        app.UseTelnedex();
        return app;
    }

    public static async Task<TelnedexHost> StartAsync(TelnedexPackageOptions? options = null)
    {
        var api = new RecordingApi();
        var app = Build(options ?? Options(), api);
        await app.StartAsync();

        return new TelnedexHost(app, api);
    }

    public Task<HttpResponseMessage> PostAsync(string body, string contentType = "text/plain")
    {
        return Client.PostAsync($"/{PropertyId}", new StringContent(body, Encoding.UTF8, contentType));
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        // Disposing the app stops it and releases its ports.
        await App.DisposeAsync();
    }
}
