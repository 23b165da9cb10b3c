namespace Telnedex.Common.Entities.Tracking;

/// <summary>
/// Configuration for the client-side tracking script, served to it as window._dtc.
/// </summary>
public sealed class TelnedexTrackerConfig
{
}
