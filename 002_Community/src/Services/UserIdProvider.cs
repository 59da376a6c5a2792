/*
 * Tells SignalR to identify each connection's user by the NameIdentifier claim, or null when that
 * claim is absent.
 */
using Microsoft.AspNetCore.SignalR;
using System.Security.Claims;

namespace Community.Services
{
    public class UserIdProvider : IUserIdProvider
    {
        public string GetUserId(HubConnectionContext connection)
        {
            return connection.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }
}
