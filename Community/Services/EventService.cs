/*
 * Handles events of groups and users' attendance at them. Reads load events with the related group
 * and attendee rows they need, and upcoming lists keep only events dated after the current UTC
 * time, sorted soonest first. Creating an event saves it and then asks the notification service to
 * notify the group's members. Attendance is one row per event and user, added or removed with
 * boolean results that report whether anything changed.
 */
using Microsoft.EntityFrameworkCore;
using Community.Data;
using Community.Models;

namespace Community.Services
{
    public partial class EventService : IEventService
    {
        public async Task<List<Event>> GetEventsByGroupIdAsync(int groupId)
        {
            // Attendees are included so callers get them with each event; events of every
            // visibility status are returned.
            return await _context.Events
                .Where(e => e.GroupId == groupId)
                .Include(e => e.Attendees)
                .ToListAsync();
        }

        public async Task<Event?> GetEventByIdAsync(int id)
        {
            // Each attendance row's User is loaded too; null is returned for an unknown id.
            return await _context.Events
                .Include(e => e.Group)
                .Include(e => e.Attendees).ThenInclude(a => a.User)
                .FirstOrDefaultAsync(e => e.Id == id);
        }

        public async Task<Event> CreateEventAsync(Event eventItem)
        {
            _context.Events.Add(eventItem);
            // Saving before notifying matters: CreateEventNotificationAsync sets EventId from
            // eventItem.Id, which this save assigns.
            await _context.SaveChangesAsync();

            // Notify group members of new event
            await _notificationService.CreateEventNotificationAsync(eventItem);

            return eventItem;
        }

        public async Task<Event> UpdateEventAsync(Event eventItem)
        {
            // Update marks the whole event as modified, so every property of the passed object is
            // written.
            _context.Events.Update(eventItem);
            await _context.SaveChangesAsync();
            return eventItem;
        }

        public async Task<bool> DeleteEventAsync(int id)
        {
            var eventItem = await _context.Events.FindAsync(id);
            // An unknown id gives false and nothing is removed.
            if (eventItem == null)
                return false;

            _context.Events.Remove(eventItem);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<List<Event>> GetUpcomingEventsAsync()
        {
            var now = DateTime.UtcNow;
            // Visible and Delisted events both appear in this cross-group list; other statuses are
            // excluded.
            return await _context.Events
                .Where(e => e.VisibilityStatus == VisibilityStatus.Visible ||e.VisibilityStatus == VisibilityStatus.Delisted)
                .Where(e => e.EventDate > now)
                .Include(e => e.Group)
                .OrderBy(e => e.EventDate)
                .ToListAsync();
        }

        public async Task<List<Event>> GetUpcomingEventsByUserGroupsAsync(string userId)
        {
            // Group ids are fetched first into a list, which the second query uses as a Contains
            // filter.
            var userGroups = await _context.Group_Members
                .Where(gm => gm.UserId == userId)
                .Select(gm => gm.GroupId)
                .ToListAsync();

            var now = DateTime.UtcNow;
            // No visibility filter applies here; a user with no groups gets an empty list.
            return await _context.Events
                .Where(e => userGroups.Contains(e.GroupId))
                .Where(e => e.EventDate > now)
                .Include(e => e.Group)
                .Include(e => e.Attendees)
                .OrderBy(e => e.EventDate)
                .ToListAsync();
        }

        public async Task<bool> AttendEventAsync(int eventId, string userId)
        {
            var existingAttendance = await _context.Event_Attendees
                .FirstOrDefaultAsync(ea => ea.EventId == eventId && ea.UserId == userId);

            // A repeated attend returns false instead of adding a second row.
            if (existingAttendance != null)
                return false; 

            // JoinedAt records when the attendance was added, in UTC.
            var attendance = new EventAttendance
            {
                EventId = eventId,
                UserId = userId,
                JoinedAt = DateTime.UtcNow
            };

            _context.Event_Attendees.Add(attendance);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> WithdrawFromEventAsync(int eventId, string userId)
        {
            var attendance = await _context.Event_Attendees
                .FirstOrDefaultAsync(ea => ea.EventId == eventId && ea.UserId == userId);

            // Withdrawing when not attending returns false and changes nothing.
            if (attendance == null)
                return false;

            _context.Event_Attendees.Remove(attendance);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> IsUserAttendingEventAsync(int eventId, string userId)
        {
            return await _context.Event_Attendees
                .AnyAsync(ea => ea.EventId == eventId && ea.UserId == userId);
        }

        public async Task<List<ApplicationUser>> GetEventAttendeesAsync(int eventId)
        {
            // An event without attendees and an unknown id both give an empty list.
            return await _context.Event_Attendees
                .Where(ea => ea.EventId == eventId)
                .Include(ea => ea.User)
                .Select(ea => ea.User)
                .ToListAsync();
        }
    }
}
