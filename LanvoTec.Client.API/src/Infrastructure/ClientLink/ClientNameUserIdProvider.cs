using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.Infrastructure.ClientLink
{
    /// <summary>
    /// Takes the user id from the clientName query value the client connects with.
    /// </summary>
    public class ClientNameUserIdProvider : IUserIdProvider
    {
        public string? GetUserId(HubConnectionContext connection)
        {
            return connection.GetHttpContext()?.Request.Query[LanvoTec.Client.Common.ClientLink.ClientNameQueryKey].ToString();
        }
    }
}
