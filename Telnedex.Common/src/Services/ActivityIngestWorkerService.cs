/*
 * Drains the activity queue in a background loop and hands each activity to a handler resolved
 * from a new DI scope, so scoped services live for one activity only.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Telnedex.Common.Services;

/// <summary>
/// Reads queued activities and hands each to the scoped <see cref="IActivityIngestWorkerHandler"/>.
/// </summary>
public sealed class ActivityIngestWorkerService(ActivityQueueService queueService, IServiceScopeFactory scopeFactory) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var activity in queueService.ReadAllAsync(stoppingToken))
        {
            using var scope = scopeFactory.CreateScope();

            // Awaiting here means the next activity is not read until this one is done, and an
            // exception thrown here ends the loop.
            await scope.ServiceProvider.GetRequiredService<IActivityIngestWorkerHandler>().RunProcessAsync(activity, stoppingToken);
        }
    }
}
