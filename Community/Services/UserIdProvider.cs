/*
 * Lets SignalR identify a hub connection's user by the NameIdentifier claim, so messages can
 * target users; returns null when that claim is absent.
 */
using Community.Data;
using Community.Models;
using Microsoft.AspNetCore.SignalR;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public class UserIdProvider : IUserIdProvider
    {
        public string? GetUserId(HubConnectionContext connection)
        {
            return connection.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }
} 
