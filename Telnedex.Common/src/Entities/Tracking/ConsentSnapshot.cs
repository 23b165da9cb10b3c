namespace Telnedex.Common.Entities.Tracking;

/// <summary>
/// Visitor consent state sent with an activity.
/// </summary>
public sealed class ConsentSnapshot
{
}
