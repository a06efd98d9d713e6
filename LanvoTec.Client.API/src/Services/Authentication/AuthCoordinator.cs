using System;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Entities;

namespace LanvoTec.Client.API.Services.Authentication
{
    /// <summary>
    /// Lets one token request to the identity server run at a time across all AuthService
    /// instances.
    /// </summary>
    public class AuthCoordinator
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<ClientToken> RunExclusive(Func<Task<ClientToken>> requestToken)
        {
            await _semaphore.WaitAsync();
            try
            {
                return await requestToken();
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
