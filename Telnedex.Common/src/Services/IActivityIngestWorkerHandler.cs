/*
 * Contract for asynchronously processing a package of any type, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Telnedex.Common.Services;

public interface IActivityIngestWorkerHandler
{
    Task RunProcessAsync<T>(T package, CancellationToken ct = default);
}
