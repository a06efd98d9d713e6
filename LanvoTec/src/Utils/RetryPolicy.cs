using Microsoft.Extensions.Logging;

namespace LanvoTec.Utils
{
    /// <summary>
    /// Runs an operation and, when it throws a TException that isTransient accepts, runs it again
    /// after a growing delay (1 s, 2 s, 4 s, ... at most 30 s), up to maxRetries times. Anything
    /// else, and the failure after the last retry, reaches the caller.
    /// </summary>
    public class RetryPolicy<TException> where TException : Exception
    {
        private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

        private readonly string _operationName;
        private readonly ILogger _logger;
        private readonly Func<Exception, bool> _isTransient;
        private readonly int _maxRetries;

        public RetryPolicy(string operationName, ILogger logger, Func<Exception, bool> isTransient, int maxRetries)
        {
            _operationName = operationName;
            _logger = logger;
            _isTransient = isTransient;
            _maxRetries = maxRetries;
        }

        public async ValueTask<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return await operation(cancellationToken).ConfigureAwait(false);
                }
                catch (TException ex) when (attempt < _maxRetries && _isTransient(ex) && !cancellationToken.IsCancellationRequested)
                {
                    var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, attempt), MaxDelay.TotalSeconds));
                    _logger.LogWarning("Failed to {Operation} (attempt {Attempt} of {Attempts}): {ErrorMessage}. Retrying in {Delay} seconds",
                        _operationName, attempt + 1, _maxRetries + 1, ex.Message, delay.TotalSeconds);
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
