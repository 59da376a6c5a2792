/*
 * Declares asynchronous notification operations: reading unread items and their count, marking one
 * read, and creating notifications from posts, comments, reactions and events.
 */
using Community.Models;

namespace Community.Services;

public interface INotificationService
{
    Task<List<Notification>> GetUnreadNotificationsAsync(string userId);
    Task<int> GetUnreadNotificationCountAsync(string userId);
    Task<bool> MarkAsReadAsync(int notificationId);
    
    /// <summary>
    /// The reaction creators take the acting user's id alongside the post or comment, while the
    /// comment and event creators take only the entity.
    /// </summary>
    Task CreatePostLikeNotificationAsync(Post post, string actorUserId);
    Task CreatePostDislikeNotificationAsync(Post post, string actorUserId);
    
    Task CreateCommentNotificationAsync(Comment comment);
    Task CreateCommentLikeNotificationAsync(Comment comment, string actorUserId);
    Task CreateCommentDislikeNotificationAsync(Comment comment, string actorUserId);
    
    Task CreateEventNotificationAsync(Event @event);
}
