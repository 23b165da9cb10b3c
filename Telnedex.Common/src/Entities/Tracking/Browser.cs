/*
 * Plain settable holder for browser family, brand, version and major version strings, with no
 * parsing or checks.
 */
using System;

namespace Telnedex.Common.Entities.Tracking;

public sealed class Browser
{
    public string Family { get; set; }

    public string Brand { get; set; }

    public string Version { get; set; }

    public string MajorVersion { get; set; }
}
