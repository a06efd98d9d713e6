/*
 * Puts a cancellable asynchronous delay behind an interface.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.ProgressReporting;

public interface IAsyncDelayer
{
    Task Delay(TimeSpan delay, CancellationToken cancellationToken);
}
