/*
 * Sends each tracked activity to the Telnedex API as one POST, acting as the handler a worker
 * queue calls per item. The relative request path relies on the shared client in
 * TelnedexHttpClientService having a base address. Errors are logged, not rethrown.
 */
using System.Text;
using Telnedex.Common.Entities.Tracking;
using Telnedex.Common.Helpers;
using Telnedex.Common.Services;
using Microsoft.Extensions.Logging;

namespace Telnedex.Services;

/// <summary>
/// Handles processing of tracked activities and forwards them to the Telnedex API.
/// Implements <see cref="IActivityIngestWorkerHandler"/>.
/// </summary>
public sealed class TelnedexTrackingService(TelnedexPackageOptions telnedexPackageOptions, TelnedexHttpClientService telnedexHttpClientService, ILogger<TelnedexTrackingService> logger) : IActivityIngestWorkerHandler
{
	private TelnedexPackageOptions _telnedexPackageOptions = telnedexPackageOptions;
	private TelnedexHttpClientService _telnedexHttpClientService = telnedexHttpClientService;
	private ILogger<TelnedexTrackingService> _logger = logger;
	
    public async Task RunProcessAsync<T>(T package, CancellationToken ct = default)
    {
		// The cast gives null both for a null package and for any type not derived from
		// TrackedActivityBase, so the check below drops both.
		var activity = package as TrackedActivityBase;
		
		if (activity is null)
		{
			_logger.LogError("Telnedex => RunProcessAsync called with null activity.");
			return;
		}

		HttpRequestMessage? request = null;
		HttpResponseMessage? response = null;
		
		try
		{
			request = new HttpRequestMessage(HttpMethod.Post, $"/v1/collect?id={_telnedexPackageOptions.AccountId}&pid={_telnedexPackageOptions.PropertyId}");

			request.Content = new StringContent(Jsons.Serialize(activity), Encoding.UTF8, "text/plain");
			request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
			{
				NoStore = true
			};
			
			// ResponseHeadersRead returns once headers arrive; the body is read only when the
			// status is unsuccessful.
			response = await _telnedexHttpClientService.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

			if (!response.IsSuccessStatusCode)
			{
				var apiError = await response.Content.ReadAsStringAsync(cancellationToken: ct);

				_logger.LogError("Telnedex => RunProcessAsync could not forward activity to Telnedex API: {error}", apiError);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError("Telnedex => RunProcessAsync could not forward activity to Telnedex API: {error}", ex.Message);
		}
		finally
		{
			// Null-conditional disposal covers a request or response never created because an
			// earlier step threw.
			request?.Dispose();
			response?.Dispose();
		}
    }
}
