/*
 * Stores notifications for users and reads back their unread ones. Like and dislike handlers for
 * posts and comments each build one Notification addressed to the content's author, naming the
 * acting user and the target, and skip it when the actor is that author. Comment notifications
 * look up the parent post to find whom to notify, and event notifications fan out to every member
 * of the event's group except its creator in a single save.
 */
using Microsoft.EntityFrameworkCore;
using Community.Data;
using Community.Models;

namespace Community.Services
{
    public partial class NotificationService : INotificationService
    {
        public async Task<List<Notification>> GetUnreadNotificationsAsync(string userId)
        {
            // Post, Comment and Event are eager-loaded so callers get the linked item with each
            // notification; newest come first by CreatedAt.
            return await _context.Notifications
                .Where(n => n.UserId == userId && !n.IsRead)
                .Include(n => n.Post)
                .Include(n => n.Comment)
                .Include(n => n.Event)
                .OrderByDescending(n => n.CreatedAt)
                .ToListAsync();
        }

        public async Task<int> GetUnreadNotificationCountAsync(string userId)
        {
            // Uses the same recipient and unread filter as the list query, but counts in the
            // database without loading rows.
            return await _context.Notifications
                .CountAsync(n => n.UserId == userId && !n.IsRead);
        }

        public async Task<bool> MarkAsReadAsync(int notificationId)
        {
            var notification = await _context.Notifications.FindAsync(notificationId);
            // An unknown id gives false; marking an already read notification still saves and
            // returns true.
            if (notification == null)
                return false;

            notification.IsRead = true;
            await _context.SaveChangesAsync();
            return true;
        }

        // Social notifications
        public async Task CreatePostLikeNotificationAsync(Post post, string actorUserId)
        {
            if (post.UserId == actorUserId) return; // Don't notify self

            // The post's author is the recipient and the liker is the actor; PostId links the
            // notification back to the post.
            var notification = new Notification
            {
                UserId = post.UserId,
                ActorUserId = actorUserId,
                Body = "liked your post",
                PostId = post.Id
            };

            _context.Notifications.Add(notification);
            await _context.SaveChangesAsync();
        }

        public async Task CreatePostDislikeNotificationAsync(Post post, string actorUserId)
        {
            if (post.UserId == actorUserId) return; // Don't notify self

            // Same shape as the like notification, differing only in the Body text.
            var notification = new Notification
            {
                UserId = post.UserId,
                ActorUserId = actorUserId,
                Body = "disliked your post",
                PostId = post.Id
            };

            _context.Notifications.Add(notification);
            await _context.SaveChangesAsync();
        }

        public async Task CreateCommentNotificationAsync(Models.Comment comment)
        {
            // The comment's PostId is resolved to its post to find the author who should be told.
            var parentPost = await _context.Posts.FindAsync(comment.PostId);
            // Nothing is created when the post is missing or the commenter wrote the post, for
            // example someone replying on their own post.
            if (parentPost == null || parentPost.UserId == comment.UserId) return;

            // Carries both PostId and CommentId so the recipient can reach the exact comment.
            var notification = new Notification
            {
                UserId = parentPost.UserId,
                ActorUserId = comment.UserId,
                Body = "commented on your post",
                PostId = parentPost.Id,
                CommentId = comment.Id
            };

            _context.Notifications.Add(notification);
            await _context.SaveChangesAsync();
        }

        public async Task CreateCommentLikeNotificationAsync(Community.Models.Comment comment, string actorUserId)
        {
            // Comment reactions notify the comment's author, not the post's: a like on user B's
            // comment under user A's post notifies B.
            if (comment.UserId == actorUserId) return;

            // Only CommentId is set, unlike comment-creation notifications, which also carry
            // PostId.
            var notification = new Notification
            {
                UserId = comment.UserId,
                ActorUserId = actorUserId,
                Body = "liked your comment",
                CommentId = comment.Id
            };

            _context.Notifications.Add(notification);
            await _context.SaveChangesAsync();
        }

        public async Task CreateCommentDislikeNotificationAsync(Community.Models.Comment comment, string actorUserId)
        {
            if (comment.UserId == actorUserId) return;

            var notification = new Notification
            {
                UserId = comment.UserId,
                ActorUserId = actorUserId,
                Body = "disliked your comment",
                CommentId = comment.Id
            };

            _context.Notifications.Add(notification);
            await _context.SaveChangesAsync();
        }

        // Event notifications
        public async Task CreateEventNotificationAsync(Event @event)
        {
            // Loads only the member user ids of the event's group; EventId below relies on the
            // event already having its Id.
            var groupMembers = await _context.Group_Members
                .Where(gm => gm.GroupId == @event.GroupId)
                .Select(gm => gm.UserId)
                .ToListAsync();

            foreach (var userId in groupMembers)
            {
                if (userId == @event.CreatorId) continue; // Don't notify creator

                // Body embeds the event name, so an event named Picnic gives "created a new event:
                // Picnic".
                var notification = new Notification
                {
                    UserId = userId,
                    ActorUserId = @event.CreatorId,
                    Body = $"created a new event: {@event.Name}",
                    EventId = @event.Id
                };

                _context.Notifications.Add(notification);
            }

            // One save after the loop stores all notifications together; with no other members
            // nothing is added.
            await _context.SaveChangesAsync();
        }
    }
}
