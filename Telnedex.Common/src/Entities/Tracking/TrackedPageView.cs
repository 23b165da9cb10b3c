namespace Telnedex.Common.Entities.Tracking;

/// <summary>
/// Model representing a web request.
/// </summary>
public sealed class TrackedPageView : TrackedActivityBase
{
}
