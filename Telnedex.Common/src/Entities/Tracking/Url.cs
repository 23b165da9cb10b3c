/*
 * Splits a URI string into scheme, host, port, path and query parts. The constructor and SetUrl
 * store the raw text, then call ProcessUrl to rebuild every derived property from it. ToString
 * rebuilds the URL from those parts, so any fragment is dropped.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Telnedex.Common.Entities.Tracking;

public sealed class Url
{
    public string RawUri { get; private set; }
    public string Scheme { get; private set; }
    public string Host { get; private set; }
    public string Domain { get; private set; }
    public int? Port { get; private set; }
    public string Path { get; private set; }
    public string QueryString { get; private set; }
    public Dictionary<string, StringValues> QueryItems { get; private set; }

    private void ProcessUrl()
    {
        // Null or empty input clears the parsed fields, so no part of an earlier URL is kept.
        if (string.IsNullOrEmpty(RawUri))
        {
            Scheme = Host = Domain = Path = QueryString = null;
            Port = null;
            QueryItems = null;
            return;
        }

        // A relative or malformed string makes the Uri constructor throw, after RawUri has already
        // been replaced.
        var uri = new Uri(RawUri);
        Scheme = uri.Scheme;
        Domain = uri.Host;
        Host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        Port = uri.IsDefaultPort ? null : uri.Port;
        Path = uri.AbsolutePath;
        if (string.IsNullOrEmpty(uri.Query))
        {
            QueryString = null;
            QueryItems = null;
        }
        else
        {
            QueryString = uri.Query;
            // Repeated keys are grouped, so ?a=1&a=2 yields one entry a with two values.
            QueryItems = new Dictionary<string, StringValues>(QueryHelpers.ParseQuery(QueryString));
        }
    }

    public override string ToString()
    {
        return $"{Scheme}://{Host}{Path}{QueryString}";
    }

    public void SetUrl(string rawUri)
    {
        RawUri = rawUri;
        ProcessUrl();
    }
    
    public Url(string rawUri)
    {
        SetUrl(rawUri);
    }
}
