/*
 * Settable holder for operating system family, version and major version strings.
 */
using System;

namespace Telnedex.Common.Entities.Tracking;

public sealed class OperatingSystem
{
    public string Family { get; set; }

    public string Version { get; set; }
    
    public string MajorVersion { get; set; }
}
