/*
 * Plain holder of device traits as settable strings, plus a nullable Mobile flag where null means
 * no value was given.
 */
namespace Telnedex.Common.Entities.Tracking;

public sealed class Device
{
    public string Family { get; set; }
    public string Brand { get; set; }
    public string Model { get; set; }
    public string FormFactor { get; set; }
    public string PrefersColorScheme { get; set; }
    public bool? Mobile { get; set; }
    public string Architecture { get; set; }
    public string Bitness { get; set; }
}
