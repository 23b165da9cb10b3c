namespace Telnedex.Common.Entities.Tracking;

/// <summary>
/// Visitor location sent with an activity.
/// </summary>
public sealed class GeographyMetrics
{
}
