using Telnedex.Common.Entities.Tracking;

namespace Telnedex;

/// <summary>
/// Configuration options for Telnedex package services and middleware.
/// </summary>
public sealed class TelnedexPackageOptions
{
    /// <summary>
    /// Telnedex account identifier used by the package tracking/proxy operations.
    /// </summary>
    public required string AccountId { get; init; } = string.Empty;

    /// <summary>
    /// Configuration used by the client-side tracking script.
    /// </summary>
    public TelnedexTrackerConfig TrackerConfig { get; set; } = new();

    /// <summary>
    /// Base URL for the Telnedex API.
    /// Defaults to the production Telnedex API endpoint.
    /// </summary>
    public string TelnedexApiUrl { get; init; } = "https://api.analytics.example";

    /// <summary>
    /// Telnedex property identifier used by package tracking/proxy operations.
    /// </summary>
    public required string PropertyId { get; init; } = string.Empty;

    /// <summary>
    /// The authoritative domain name used by the package tracking/proxy operations.
    /// </summary>
    public required string Domain { get; init; } = string.Empty;
    
    /// <summary>
    /// Maximum number of pending worker queue items.
    /// </summary>
    public int QueueCapacity { get; init; } = 8192;

    /// <summary>
    /// Maximum number of concurrent HTTP connections allowed per server endpoint.
    /// </summary>
    public int MaxConnectionsPerServer { get; init; } = 64;

    /// <summary>
    /// Request timeout in seconds for the shared Telnedex <see cref="System.Net.Http.HttpClient"/>.
    /// This timeout is a global upper bound for all outbound package HTTP calls.
    /// </summary>
    public int DefaultHttpClientTimeoutSeconds { get; init; } = 15;

    /// <summary>
    /// Enables the Telnedex CORS policy configuration.
    /// Defaults to <c>false</c> (opt-in).
    /// </summary>
    public bool UseCorsPolicy { get; set; } = false;

    /// <summary>
    /// Requests allowed per remote IP per Telnedex rate-limit window.
    /// </summary>
    public int RateLimitRequestsPerIp { get; init; } = 60;

    /// <summary>
    /// Rate-limit window size in seconds for per-IP request counting.
    /// </summary>
    public int RateLimitWindowSecondsPerIp { get; init; } = 60;

    /// <summary>
    /// Maximum queued requests allowed per remote IP when the Telnedex per-IP limiter is exhausted.
    /// </summary>
    public int RateLimitQueueMaxCountPerIp { get; init; } = 5;
}
