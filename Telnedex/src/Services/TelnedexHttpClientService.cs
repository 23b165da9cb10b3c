using System.Net.Http;

namespace Telnedex.Services;

/// <summary>
/// Singleton wrapper for Telnedex-owned outbound HTTP operations.
/// Encapsulates the package's internal <see cref="System.Net.Http.HttpClient"/>.
/// </summary>
public sealed class TelnedexHttpClientService
{
    /// <summary>
    /// Tracking requests send relative paths such as /v1/collect, so the injected client must
    /// already carry a base address.
    /// </summary>
    public TelnedexHttpClientService(HttpClient client)
    {
        Client = client;
    }

    /// <summary>
    /// Telnedex-owned HTTP client used for outbound API communication.
    /// </summary>
    public HttpClient Client { get; }
}
