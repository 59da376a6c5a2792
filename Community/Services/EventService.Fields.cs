/*
 * Gives EventService the scoped ApplicationDbContext itself, unlike PostService, which opens
 * contexts from the factory, plus the notification service.
 */
using Community.Data;

namespace Community.Services
{
    public partial class EventService
    {
        private readonly ApplicationDbContext _context;
        private readonly INotificationService _notificationService;

        public EventService(ApplicationDbContext context, INotificationService notificationService)
        {
            _context = context;
            _notificationService = notificationService;
        }
    }
}
