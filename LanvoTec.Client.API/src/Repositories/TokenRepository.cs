using System;
using LanvoTec.Client.API.Infrastructure.Entities;
using Microsoft.Extensions.Caching.Memory;

namespace LanvoTec.Client.API.Repositories
{
    /// <summary>
    /// Keeps the client token in memory until a minute before it expires.
    /// </summary>
    public class TokenRepository
    {
        private const string TokenKey = "ClientToken";
        private readonly IMemoryCache _memoryCache;

        public TokenRepository(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public ClientToken? GetToken()
        {
            return _memoryCache.Get<ClientToken>(TokenKey);
        }

        public void SetToken(ClientToken token)
        {
            _memoryCache.Set(TokenKey, token, TimeSpan.FromSeconds(Math.Max(token.ExpiresIn - 60, 1)));
        }
    }
}
