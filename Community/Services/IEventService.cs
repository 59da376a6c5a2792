/*
 * Declares the asynchronous contract for events: lookups by id, group or user, create, update and
 * delete, and attendance calls that pair an event id with a user id string.
 */
using Community.Models;

namespace Community.Services
{
    public interface IEventService
    {
        Task<List<Event>> GetEventsByGroupIdAsync(int groupId);
        Task<Event> GetEventByIdAsync(int id);
        Task<Event> CreateEventAsync(Event eventItem);
        Task<Event> UpdateEventAsync(Event eventItem);
        Task<bool> DeleteEventAsync(int id);
        Task<List<Event>> GetUpcomingEventsAsync();
        Task<List<Event>> GetUpcomingEventsByUserGroupsAsync(string userId);
        /// <summary>
        /// The attendance calls report their outcome only as a bool.
        /// </summary>
        Task<bool> AttendEventAsync(int eventId, string userId);
        Task<bool> WithdrawFromEventAsync(int eventId, string userId);
        Task<bool> IsUserAttendingEventAsync(int eventId, string userId);
        Task<List<ApplicationUser>> GetEventAttendeesAsync(int eventId);
    }
}
