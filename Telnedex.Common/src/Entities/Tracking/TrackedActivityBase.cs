/*
 * Holds one tracked activity record. By default it is a page_view stamped with the current UTC
 * time and a newly generated id. Nested objects describe the request, client and location.
 */
using Telnedex.Common.Helpers;
using System;
using System.Text.Json.Serialization;

namespace Telnedex.Common.Entities.Tracking;

public class TrackedActivityBase
{
    public string Id { get; set; } = Ksuid.New().ToString();
    public string AccountId { get; set; } = string.Empty;
    public string PropertyId { get; set; } = string.Empty;
    public string UserId { get; set; }
    public string SessionId { get; set; }
    public string Event { get; set; } = "page_view";
    public DateTimeOffset UtcDate { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Nullable so an unset flag stays distinct from false.
    /// </summary>
    public bool? IsNewSession { get; set; }
    public bool? IsNewUser { get; set; }
    public bool? HasConsent { get; set; }
    public string DtConsent { get; set; }

    public ConsentSnapshot Consent { get; set; }
    public Request Request { get; set; } = new();
    public Browser Browser { get; set; }
    /// <summary>
    /// System.Text.Json writes this property under the key os instead of its name.
    /// </summary>
    [JsonPropertyName("os")]
    public OperatingSystem OperatingSystem { get; set; }
    public Device Device { get; set; }
    public GeographyMetrics Geography { get; set; }
}
