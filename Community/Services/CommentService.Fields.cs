/*
 * Gives CommentService the scoped repository and the notification service, both injected per scope
 * as Program registers them.
 */
using Community.Data;

namespace Community.Services;

public partial class CommentService
{
    private readonly CommunityRepository _repository;
    private readonly INotificationService _notificationService;

    public CommentService(CommunityRepository repository, INotificationService notificationService)
    {
        _repository = repository;
        _notificationService = notificationService;
    }
}
