/*
 * Plain holder for a link's URL, domain and text strings.
 */
using System;

namespace Telnedex.Common.Entities.Tracking;

public sealed class Action
{
    public string LinkUrl { get; set; }

    public string LinkDomain { get; set; }

    public string LinkText { get; set; }
}
