using System.Collections.Generic;

namespace Telnedex.Common.Entities.Tracking;

/// <summary>
/// The collect request as it reached the package: its headers, keys lowercased, and the client IP.
/// </summary>
public sealed class Request
{
    public Dictionary<string, string> Headers { get; set; }

    public string IpAddress { get; set; }
}
