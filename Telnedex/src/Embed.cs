using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Argentini.Duid;
using Microsoft.AspNetCore.Components;

namespace Telnedex;

/// <summary>
/// Helper methods for generating Telnedex embed snippets.
/// </summary>
public static class Embed
{
	/// <summary>
	/// Asynchronously generates the Telnedex JavaScript embed snippet for
	/// consumer-hosted embedding.
	/// </summary>
	/// <param name="httpClientFactory">
	/// Factory used to create named HTTP clients for Telnedex embed retrieval.
	/// </param>
	/// <param name="propertyId">
	/// The Telnedex property (DUID property identifier) used to load embed
	/// configuration.
	/// </param>
	/// <param name="websiteAbsoluteBasePath">
	/// Absolute base URL used to retrieve the Telnedex embed configuration.
	/// </param>
	/// <returns>
	/// A task whose result contains an HTML <c>&lt;script&gt;</c> element
	/// referencing the Telnedex library, including its SRI integrity hash, or
	/// <see cref="string.Empty"/> if the retrieval fails or the configuration is
	/// invalid.
	/// </returns>
	public static async Task<string> GetJsEmbedWithSriAsync(this IHttpClientFactory httpClientFactory, string propertyId, string websiteAbsoluteBasePath = "")
	{
		// Return an empty string if a valid Telnedex property was not provided
		if (propertyId.IsValidString() == false || string.IsNullOrWhiteSpace(websiteAbsoluteBasePath))
			return string.Empty;

		// Create an HTTP client for retrieving the Telnedex asset SRI hashes
		using var telnedexHttpClient = httpClientFactory.CreateClient("TelnedexEmbedClient");
		
		telnedexHttpClient.BaseAddress = new Uri(websiteAbsoluteBasePath);

		// Look for links to the Telnedex library
		try
		{
			// For propertyId "abc" this requests /abc.json, and the manifest key looked up below
			// is "abc.js".
			var responseMessage = await telnedexHttpClient.GetAsync($"/{propertyId}.json");
			
			if (responseMessage.IsSuccessStatusCode)
			{
				var sriResult = await responseMessage.Content.ReadAsStringAsync();

				// The manifest maps asset file names to objects carrying an Sri value. A JSON body
				// of null becomes an empty map, so the lookup simply misses.
				var sriHashes = JsonSerializer.Deserialize<Dictionary<string, AssetInfo>>(sriResult) ?? [];

				// Add the link to the Telnedex library
				if (sriHashes.TryGetValue($"{propertyId}.js", out var telnedexLibrarySriHash) == true)
					return $"<script src=\"/{propertyId}.js\" integrity=\"{telnedexLibrarySriHash.Sri}\" crossorigin=\"anonymous\"></script>";
			}
		}
		catch
		{
			// ignored
		}

		// Reached on a non-success status, on a missing library entry, or after any swallowed
		// exception such as malformed JSON.
		return string.Empty;
	}

	/// <summary>
	/// Synchronously generates the Telnedex JavaScript embed snippet for
	/// consumer-hosted embedding.
	/// </summary>
	/// <param name="httpClientFactory">
	/// Factory used to create named HTTP clients for Telnedex embed retrieval.
	/// </param>
	/// <param name="propertyId">
	/// The Telnedex property (DUID property identifier) used to load embed
	/// configuration.
	/// </param>
	/// <param name="websiteAbsoluteBasePath">
	/// Absolute base URL used to retrieve the Telnedex embed configuration.
	/// </param>
	/// <returns>
	/// An HTML <c>&lt;script&gt;</c> element referencing the Telnedex library,
	/// including its SRI integrity hash, or <see cref="string.Empty"/> if the
	/// retrieval fails or the configuration is invalid.
	/// </returns>
	public static string GetJsEmbedWithSri(this IHttpClientFactory httpClientFactory, string propertyId, string websiteAbsoluteBasePath = "")
	{
		// Return an empty string if a valid Telnedex property was not provided
		if (propertyId.IsValidString() == false || string.IsNullOrWhiteSpace(websiteAbsoluteBasePath))
			return string.Empty;

		// Create an HTTP client for retrieving the Telnedex asset SRI hashes
		using var telnedexHttpClient = httpClientFactory.CreateClient("TelnedexEmbedClient");

		telnedexHttpClient.BaseAddress = new Uri(websiteAbsoluteBasePath);

		// Look for links to the Telnedex library
		try
		{
			// This blocks the calling thread until both the response headers and the body have
			// arrived.
			var responseMessage = telnedexHttpClient.GetAsync($"/{propertyId}.json").GetAwaiter().GetResult();

			if (responseMessage.IsSuccessStatusCode)
			{
				var sriResult = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

				var sriHashes = JsonSerializer.Deserialize<Dictionary<string, AssetInfo>>(sriResult) ?? [];

				// Add the link to the Telnedex library
				if (sriHashes.TryGetValue($"{propertyId}.js", out var telnedexLibrarySriHash) == true)
					return $"<script src=\"/{propertyId}.js\" integrity=\"{telnedexLibrarySriHash.Sri}\" crossorigin=\"anonymous\"></script>";
			}
		}
		catch
		{
			// ignored
		}

		return string.Empty;
	}

	/// <summary>
	/// Generates the Telnedex JavaScript embed snippet for consumer-hosted
	/// embedding, returned as a Blazor <see cref="MarkupString"/>.
	/// </summary>
	/// <param name="httpClientFactory">
	/// Factory used to create named HTTP clients for Telnedex embed retrieval.
	/// </param>
	/// <param name="propertyId">
	/// The Telnedex property (DUID property identifier) used to load embed
	/// configuration.
	/// </param>
	/// <param name="websiteAbsoluteBasePath">
	/// Absolute base URL used to retrieve the Telnedex embed configuration.
	/// </param>
	/// <returns>
	/// A <see cref="MarkupString"/> containing an HTML <c>&lt;script&gt;</c>
	/// element referencing the Telnedex library, including its SRI integrity
	/// hash, or an empty <see cref="MarkupString"/> if the retrieval fails or
	/// the configuration is invalid.
	/// </returns>
	public static MarkupString GetRazorJsEmbedWithSri(this IHttpClientFactory httpClientFactory, string propertyId, string websiteAbsoluteBasePath = "")
	{
		// MarkupString makes Blazor render the tag as raw HTML instead of encoding it. It goes
		// through the synchronous variant, so rendering waits on the manifest request.
		return new MarkupString(GetJsEmbedWithSri(httpClientFactory, propertyId, websiteAbsoluteBasePath));
	}

	/// <summary>
	/// Generates an HTML script tag for the given propertyId.
	/// </summary>
	/// <param name="propertyId">The Telnedex property id.</param>
	/// <returns>A string containing the script tag.</returns>
	public static string GetJsEmbed(string propertyId)
	{
		// The src is root-relative, the same path the SRI variants emit. propertyId is inserted
		// verbatim, and no manifest is consulted.
		return $"<script src=\"/{propertyId}.js\"></script>";
	}
	
	/// <summary>
	/// Returns a razor script tag for the given propertyId.
	/// </summary>
	/// <param name="propertyId">The Telnedex property id.</param>
	/// <returns>A MarkupString containing the script tag.</returns>
	public static MarkupString GetRazorJsEmbed(string propertyId)
	{
		return new MarkupString(GetJsEmbed(propertyId));
	}
}

/// <summary>
/// This is the shape of each value in the asset manifest. Only Sri is read, and other fields in the
/// JSON are ignored.
/// </summary>
public sealed class AssetInfo
{
	/// <summary>
	/// Under default serializer options, name matching is case-sensitive, so the manifest field
	/// must be spelled exactly "Sri".
	/// </summary>
	public string Sri { get; set; } = "";
}
