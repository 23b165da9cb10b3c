/*
 * Wires a tracking package into an ASP.NET Core app in two steps. AddTelnedex registers services
 * on the builder, and UseTelnedex maps endpoints on the built app, so AddTelnedex must run first
 * or UseTelnedex throws when it cannot resolve the memory cache or HTTP client. Posted activities
 * pass from the collect endpoint into the singleton ActivityQueueService, which is registered
 * alongside the hosted ActivityIngestWorkerService. The script endpoint fetches the embed from the
 * remote API, prefixes optional tracker config, and stores both the script and its SRI JSON in the
 * shared memory cache, where the .json endpoint reuses them.
 */
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.RateLimiting;
using Argentini.Duid;
using Telnedex.Common.Entities.Tracking;
using Telnedex.Common.Helpers;
using Telnedex.Common.Services;
using Telnedex.Services;
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace Telnedex;

public static class Bootstrap
{
    /// <summary>
    /// The packageOptions argument is captured by several lambdas below, so the singleton, the rate
    /// limiter factory and the HTTP client setup all read from this one object.
    /// </summary>
    public static WebApplicationBuilder AddTelnedex(this WebApplicationBuilder builder, TelnedexPackageOptions packageOptions)
    {
        // Register TelnedexPackageOptions
        
        builder.Services.AddSingleton(_ =>
        {
            // Every resolution returns this same object, which UseTelnedex reads for ids, Domain
            // and UseCorsPolicy.
            return packageOptions;
        });

        // Queue service

        builder.Services.AddSingleton(new ActivityQueueService(packageOptions.QueueCapacity));
        builder.Services.AddHostedService<ActivityIngestWorkerService>();
        
        // CORS

        if (packageOptions.UseCorsPolicy)
        {
            // The policy is only defined here; UseTelnedex attaches it through
            // RequireCors("AnyPost") to the POST collect route and its OPTIONS route.
            builder.Services.AddCors();

            builder.Services.Configure<CorsOptions>(o =>
            {
                o.AddPolicy("AnyPost", policy =>
                {
                    // Any origin is echoed back for POST and preflight OPTIONS, with credentials
                    // allowed.
                    policy
                        .SetIsOriginAllowed(_ => true)
                        .AllowAnyHeader()
                        .WithMethods("POST", "OPTIONS")
                        .AllowCredentials();
                });
            });
        }
    
        // Rate limit service
        
        builder.Services.AddRateLimiter(options =>
        {
            // Each client IP gets its own fixed window. For example, with RateLimitRequestsPerIp
            // 10 and a 60 second window, an IP's eleventh request in a window waits in a queue of
            // up to RateLimitQueueMaxCountPerIp entries, served oldest first, and is rejected
            // beyond that. Connections with no remote address share the single "unknown"
            // partition.
            options.AddPolicy("CollectApiPolicy", context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    partitionKey: context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    factory: _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = packageOptions.RateLimitRequestsPerIp,
                        Window = TimeSpan.FromSeconds(packageOptions.RateLimitWindowSecondsPerIp),
                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                        QueueLimit = packageOptions.RateLimitQueueMaxCountPerIp
                    }));
        });
        
        // Memory cache service
        
        builder.Services.AddSingleton<TelnedexMemoryCache>();

        // HTTPS client service
        
        builder.Services
            .AddHttpClient<TelnedexHttpClientService>(client =>
            {
                // new Uri needs an absolute URL here, and GetJsSource's relative "/v1/js" path is
                // resolved against it.
                client.BaseAddress = new Uri(packageOptions.TelnedexApiUrl);
                client.Timeout = TimeSpan.FromSeconds(packageOptions.DefaultHttpClientTimeoutSeconds);

                // Requests go out as HTTP/2 and the policy never lets them downgrade to HTTP/1.1.
                client.DefaultRequestVersion = HttpVersion.Version20;
                client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = packageOptions.MaxConnectionsPerServer,
                EnableMultipleHttp2Connections = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });

        // Scoped, so each resolving scope gets its own tracking handler.
        builder.Services.AddScoped<IActivityIngestWorkerHandler, TelnedexTrackingService>();

        // Returning the builder allows further chained registration calls.
        return builder;
    }
    
    /// <summary>
    /// Validates options, adds the middleware in order, then maps the script, SRI JSON, GET collect
    /// and POST collect routes, plus an OPTIONS route when CORS is on; a null app does nothing.
    /// </summary>
    public static void UseTelnedex(this WebApplication app)
    {
        if (app == null)
            return;
        
        if (app.Services.GetService<EndpointDataSource>() == null)
            app.UseRouting();

        // Used only when no options were registered, and its values then go through the same
        // checks below.
        var telnedexOptions = app.Services.GetService<TelnedexPackageOptions>() ?? new TelnedexPackageOptions
        {
            Domain = string.Empty,
            AccountId = string.Empty,
            PropertyId = string.Empty
        };

        // PropertyId must pass the same Duid check because it also forms every route path mapped
        // below.
        if (!Duid.IsValidString(telnedexOptions.AccountId))
            throw new InvalidOperationException("TelnedexPackageOptions.AccountId is not set or is invalid.");

        if (!Duid.IsValidString(telnedexOptions.PropertyId))
            throw new InvalidOperationException("TelnedexPackageOptions.PropertyId is not set or is invalid.");

        // CORS middleware is added only when AddTelnedex registered the CORS services under the
        // same flag.
        if (telnedexOptions.UseCorsPolicy)
            app.UseCors();

        // The rate limiter runs after routing and CORS, so the endpoints' CollectApiPolicy applies.
        app.UseRateLimiter();
        
        // Resolved once and captured by the endpoint lambdas, so every request shares this
        // singleton cache.
        var telnedexMemoryCache = app.Services.GetService<TelnedexMemoryCache>();
        if (telnedexMemoryCache == null)
            throw new InvalidOperationException("TelnedexMemoryCache service could not be found.");

        // Resolved once from the root provider, so this one typed client instance serves every
        // script fetch for the app's lifetime.
        var telnedexHttpClientService = app.Services.GetService<TelnedexHttpClientService>();
        if (telnedexHttpClientService == null)
            throw new InvalidOperationException("TelnedexHttpClientService service could not be found.");
        
        // Modern browsers (Chrome/Edge 120+) only send Sec-CH-UA etc. on requests
        // that follow a prior response containing Accept-CH. This MUST run for *every* response
        // (including our .js and /propertyId endpoints

        app.Use(async (ctx, next) =>
        {
            // Headers are set before calling next, because they can no longer be changed once the
            // response has started.
            var h = ctx.Response.Headers;
            h["Accept-CH"] = "Sec-CH-UA, Sec-CH-UA-Mobile, Sec-CH-UA-Platform, " +
                             "Sec-CH-UA-Full-Version-List, Sec-CH-UA-Platform-Version, " +
                             "Sec-CH-UA-Arch, Sec-CH-UA-Bitness, Sec-CH-UA-Model, " +
                             "Sec-CH-UA-WoW64, Sec-CH-UA-Form-Factors";

            // Critical-CH asks the browser to retry the request with these two hints if it sent
            // them without them.
            h["Critical-CH"] = "Sec-CH-UA, Sec-CH-UA-Platform";
            
            // Each hint is allowed only for this page's own origin.
            h["Permissions-Policy"] = "ch-ua=(self), ch-ua-mobile=(self), ch-ua-platform=(self), " +
                                      "ch-ua-full-version-list=(self), ch-ua-platform-version=(self), " +
                                      "ch-ua-arch=(self), ch-ua-bitness=(self), ch-ua-model=(self), " +
                                      "ch-ua-wow64=(self), ch-ua-form-factors=(self)";

            await next();
        });
        
        // JS endpoint

        app.MapGet(telnedexOptions.PropertyId + ".js", (HttpContext ctx) =>
            {
                // Comes from the cache when present; otherwise it is fetched and cached by
                // GetJsSource.
                var js = GetJsSource(telnedexMemoryCache, telnedexOptions, telnedexHttpClientService, ctx);

                // No browser or proxy may keep the script, so a changed embed or hash is picked up
                // on the next load.
                ctx.Response.GetTypedHeaders().CacheControl = new()
                {
                    NoStore = true,
                    NoCache = true,
                    MustRevalidate = true,
                    ProxyRevalidate = true
                };

                ctx.Response.GetTypedHeaders().Expires = DateTimeOffset.UtcNow.AddSeconds(-1);
                ctx.Response.Headers.Pragma = "no-cache";

                return Results.Text(js, "application/javascript; charset=utf-8");
            })
            .DisableAntiforgery();
        
        // SRI hash endpoint

        app.MapGet(telnedexOptions.PropertyId + ".json", (HttpContext ctx) =>
            {
                // This is reused when GetJsSource has already stored "json"; otherwise it is built
                // from the current script, and cached only when that script is the cached one.
                if (!telnedexMemoryCache.TryGet<string>("json", out var json))
                {
                    var js = GetJsSource(telnedexMemoryCache, telnedexOptions, telnedexHttpClientService, ctx);
                    // For PropertyId "abc" the text is { "abc.js": { "Sri": "sha256-..." } }, the
                    // same shape GetJsSource caches.
                    json = $"{{ \"{telnedexOptions.PropertyId}.js\": {{ \"Sri\": \"{ComputeSriHash(js)}\" }} }}";

                    // After a failed fetch, "api.js" is absent, so the hash of the warning script
                    // is returned but not stored, and the next request retries the fetch.
                    if (telnedexMemoryCache.TryGet<string>("api.js", out _))
                        telnedexMemoryCache.Set("json", json);
                }
                
                ctx.Response.GetTypedHeaders().CacheControl = new()
                {
                    NoStore = true,
                    NoCache = true,
                    MustRevalidate = true,
                    ProxyRevalidate = true
                };

                // Same no-cache headers as the script, so the served hash stays in step with the
                // served script.
                ctx.Response.GetTypedHeaders().Expires = DateTimeOffset.UtcNow.AddSeconds(-1);
                ctx.Response.Headers.Pragma = "no-cache";

                return Results.Text(json, "application/json; charset=utf-8");
            })
            .DisableAntiforgery();
        
        // Collect endpoint (GET)

        app.MapGet("/" + telnedexOptions.PropertyId, () => Task.FromResult(Results.Accepted()))
            .Accepts<string>("text/plain")
            .Produces(StatusCodes.Status202Accepted)
            .RequireRateLimiting("CollectApiPolicy")
            .DisableAntiforgery();
        
        // Collect endpoint
        
        var collect = app.MapPost("/" + telnedexOptions.PropertyId, async (
                    HttpContext context,
                    ActivityQueueService queueService,
                    CancellationToken ct) =>
                {
                    // Any exception thrown below is logged as a warning and answered with 400.
                    try
                    {
                        TrackedActivityBase? payload;
                        
                        if (app.Environment.IsDevelopment())
                        {
                            // In development nothing is queued unless TelnedexApiUrl contains
                            // localhost:7266.
                            if (telnedexOptions.TelnedexApiUrl.Contains("localhost:7266", StringComparison.OrdinalIgnoreCase) == false)
                            {
                                context.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("Telnedex")?.LogInformation("Telnedex => Skipping tracking request in development");
                                // In development nothing is queued unless TelnedexApiUrl points at
                                // localhost:7266, and the reply is still 202.
                                return Results.Accepted();
                            }
                        }
                        else
                        {
                            var currentDomain = "." + context.Request.Host.Host;
                            
                            if (currentDomain.EndsWith("." + telnedexOptions.Domain, StringComparison.OrdinalIgnoreCase) == false)
                            {
                                context.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("Telnedex")?.LogWarning("Telnedex => Request not tracked; current domain \"{CurrentDomain}\" invalid for property \"{TelnedexOptionsDomain}\".",currentDomain.Trim('.'), telnedexOptions.Domain);
                                return Results.Accepted();
                            }
                        }
                        
                        // A JSON content type is parsed directly from the body; any other or
                        // missing content type is read as raw text and then parsed.
                        if (context.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            payload = await context.Request.ReadFromJsonAsync<TrackedActivityBase>(ct);
                        }
                        else
                        {
                            StreamReader? reader = null;

                            try
                            {
                                // leaveOpen is false, so disposing the reader also disposes the
                                // request body stream; encoding is taken from a byte order mark
                                // when one is present.
                                reader = new StreamReader(context.Request.Body, Encoding.UTF8, true, -1, false);
                                payload = Jsons.Deserialize<TrackedActivityBase>(await reader.ReadToEndAsync(ct));
                            }
                            catch
                            {
                                // A read or parse failure here returns 400 without logging, unlike
                                // the outer catch.
                                return Results.BadRequest();
                            }
                            finally
                            {
                                reader?.Close();
                                reader?.Dispose();
                            }
                        }

                        // A body of literal null parses to null and is rejected here.
                        if (payload == null)
                            return Results.BadRequest();

                        // Any headers the client placed in the payload are discarded, so only the
                        // headers the server received are stored.
                        payload.Request.Headers = new Dictionary<string, string>();

                        // Only an IPv4 address carried in IPv6 form is mapped back; native IPv6 stays as is.
                        payload.Request.IpAddress = (context.Connection.RemoteIpAddress is { IsIPv4MappedToIPv6: true } ip ? ip.MapToIPv4() : context.Connection.RemoteIpAddress)?.ToString();
                        
                        // StringValues.ToString joins a repeated header's values with commas, so
                        // each name maps to one string.
                        foreach (var h in context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()))
                        {
                            // Keys are stored lowercased. The Referer header, in any case, is not
                            // copied.
                            if (!h.Key.Equals("referer", StringComparison.OrdinalIgnoreCase))
                                payload.Request.Headers.Add(h.Key.ToLower(), h.Value);
                        }

                        // When TryWrite returns false the request awaits WriteAsync with its own
                        // token, so a cancelled request lands in the catch below and gets 400.
                        if (!queueService.TryWrite(payload))
                        {
                            await queueService.WriteAsync(payload, ct);
                        }

                        return Results.Accepted();
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged, not the stack trace.
                        context.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("Telnedex")?.LogWarning("Telnedex => Data collection error: {error}", ex.Message);
                        return Results.BadRequest();
                    }
                }).Accepts<TrackedActivityBase>("application/json", "text/plain")
                .Produces(StatusCodes.Status202Accepted)
                .Produces(StatusCodes.Status204NoContent)
                .Produces(StatusCodes.Status400BadRequest)
                .RequireRateLimiting("CollectApiPolicy")
                .DisableAntiforgery();
        
        // CORS middleware
        
        if (telnedexOptions.UseCorsPolicy)
        {
            // CORS is attached only to the POST collect route and its OPTIONS route, not to the
            // GET or script routes.
            collect.RequireCors("AnyPost");
            // Preflight requests get 204 with the AnyPost CORS headers.
            app.MapMethods("/" + telnedexOptions.PropertyId, ["OPTIONS"], Results.NoContent).RequireCors("AnyPost");
        }
    }

    /// <summary>
    /// Cache-first. On a miss it fetches the embed, blocking the calling thread until the response
    /// arrives, builds the final script and its SRI JSON, and caches both together so the .json
    /// endpoint can reuse the hash.
    /// </summary>
    private static string GetJsSource(TelnedexMemoryCache cache, TelnedexPackageOptions telnedexOptions, TelnedexHttpClientService telnedexHttpClientService, HttpContext context)
    {
        if (cache.TryGet<string>("api.js", out var js))
            return js;

        if (telnedexHttpClientService == null)
            throw new InvalidOperationException("TelnedexHttpClientService is not set.");
        
        // The path begins with a slash, so it replaces any path part of TelnedexApiUrl instead of
        // being appended to it.
        var response = telnedexHttpClientService.Client.GetAsync("/v1/js?id=" + telnedexOptions.AccountId + "&pid=" + telnedexOptions.PropertyId).GetAwaiter().GetResult();

        // The warning script returned here is not cached, so each later request tries the fetch
        // again.
        if (!response.IsSuccessStatusCode)
        {
            context.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("Telnedex")?.LogError("Telnedex => Could not retrieve JS embed; {reason}", response.ReasonPhrase);
            return "console.warn('Could not retrieve the Telnedex JS embed.');\n";
        }

        // With TrackerConfig set, the script begins with a line such as window._dtc = {...};
        // followed by a blank line; without it, nothing is prefixed.
        var script = telnedexOptions.TrackerConfig != null ? "window._dtc = " + Jsons.Serialize(telnedexOptions.TrackerConfig) + ";\n\n" : string.Empty;
        
        js = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Every occurrence of the literal is replaced with PropertyId using an ordinal,
        // case-sensitive match.
        js = js.Replace("pppppppppppppppppppppp", telnedexOptions.PropertyId, StringComparison.Ordinal);

        // The prefix is added before hashing so the SRI value covers the exact text served.
        js = script + js;
        
        var json = $"{{ \"{telnedexOptions.PropertyId}.js\": {{ \"Sri\": \"{ComputeSriHash(js)}\" }} }}";
        
        // Both entries are written together, so a cached script always has a matching cached hash.
        cache.Set("api.js", js);
        cache.Set("json", json);
        
        return js;
    }

    /// <summary>
    /// SRI value as used in an integrity attribute: "sha256-" followed by the Base64 SHA-256 of the
    /// UTF-8 bytes. The script is served with charset utf-8, so these are the bytes the browser
    /// hashes.
    /// </summary>
    public static string ComputeSriHash(string fileContent)
    {
        var bytes = Encoding.UTF8.GetBytes(fileContent);
        var hashBytes = SHA256.HashData(bytes);

        return "sha256-" + Convert.ToBase64String(hashBytes);
    }
}
