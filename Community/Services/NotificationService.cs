/*
 * Stores and reads per-user notifications through Entity Framework Core. Every method opens its
 * own short-lived context from the injected factory, so calls share no tracked entities and each
 * write is committed by that method's own SaveChangesAsync. The read methods filter on recipient
 * and the unread flag. The Create methods first return early on self-actions or a missing actor or
 * post, then add a row addressed to the content owner; the event path instead adds one row per
 * group member. Message text embeds the actor's FullName as it stands when the row is created.
 */
using Community.Data;
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Each method creates and disposes its own context from this factory, so overlapping calls
        /// on one service instance never use the same DbContext.
        /// </summary>
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public NotificationService(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Rows come back newest first, with the Post, Comment, Group and Event navigations already
        /// loaded so callers can read them after the context is disposed.
        /// </summary>
        public async Task<List<Notification>> GetUnreadNotificationsAsync(string userId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Notifications
                .Where(n => n.UserId == userId && !n.IsRead)
                .OrderByDescending(n => n.CreatedAt)
                .Include(n => n.Post)
                .Include(n => n.Comment)
                .Include(n => n.Group)
                .Include(n => n.Event)
                .ToListAsync();
        }

        /// <summary>
        /// Uses the same filter as GetUnreadNotificationsAsync, but the count runs in the database
        /// without loading rows.
        /// </summary>
        public async Task<int> GetUnreadNotificationCountAsync(string userId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Notifications
                .Where(n => n.UserId == userId && !n.IsRead)
                .CountAsync();
        }

        /// <summary>
        /// FindAsync looks up by primary key, and false means no row has that id. A notification
        /// that is already read still returns true, and its save has no change to write.
        /// </summary>
        public async Task<bool> MarkAsReadAsync(int notificationId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            var notification = await context.Notifications.FindAsync(notificationId);
            if (notification == null) return false;

            notification.IsRead = true;
            await context.SaveChangesAsync();
            return true;
        }

        public async Task CreatePostLikeNotificationAsync(Post post, string actorUserId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // The check runs before any database lookup, so reacting to one's own post writes
            // nothing and reads nothing.
            if (post.UserId == actorUserId) return;

            // An actor id with no user row ends the call quietly, without a notification.
            var actor = await context.Users.FindAsync(actorUserId);
            if (actor == null) return;

            // The recipient is the post's owner, and GroupId is copied from the post so the
            // notification carries the post's group.
            var notification = new Notification
            {
                Title = "Post Liked",
                Message = $"{actor.FullName} liked your post",
                UserId = post.UserId,
                PostId = post.Id,
                GroupId = post.GroupId,
                Type = NotificationType.PostLiked,
                CreatedAt = DateTime.UtcNow
            };

            context.Notifications.Add(notification);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Follows the like path step for step, differing only in title, message and type.
        /// </summary>
        public async Task CreatePostDislikeNotificationAsync(Post post, string actorUserId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            if (post.UserId == actorUserId) return;

            var actor = await context.Users.FindAsync(actorUserId);
            if (actor == null) return;

            var notification = new Notification
            {
                Title = "Post Disliked",
                Message = $"{actor.FullName} disliked your post",
                UserId = post.UserId,
                PostId = post.Id,
                GroupId = post.GroupId,
                Type = NotificationType.PostDisliked,
                CreatedAt = DateTime.UtcNow
            };

            context.Notifications.Add(notification);
            await context.SaveChangesAsync();
        }

        public async Task CreateCommentNotificationAsync(Comment comment)
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // The post is read from the database by the comment's PostId, so the recipient and
            // group come from the stored post rather than from anything on the passed comment.
            var post = await context.Posts
                .Include(p => p.User)
                .FirstOrDefaultAsync(p => p.Id == comment.PostId);

            if (post == null) return;
            // A user commenting on their own post gets no notification.
            if (post.UserId == comment.UserId) return;

            var actor = await context.Users.FindAsync(comment.UserId);
            if (actor == null) return;

            var notification = new Notification
            {
                Title = "New Comment",
                Message = $"{actor.FullName} commented on your post",
                UserId = post.UserId,
                PostId = post.Id,
                CommentId = comment.Id,
                GroupId = post.GroupId,
                Type = NotificationType.CommentAdded,
                CreatedAt = DateTime.UtcNow
            };

            context.Notifications.Add(notification);
            await context.SaveChangesAsync();
        }

        public async Task CreateCommentLikeNotificationAsync(Comment comment, string actorUserId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            if (comment.UserId == actorUserId) return;

            var actor = await context.Users.FindAsync(actorUserId);
            if (actor == null) return;

            // The post is needed here only for its GroupId. If the post no longer exists, no
            // notification is written.
            var post = await context.Posts.FindAsync(comment.PostId);
            if (post == null) return;

            var notification = new Notification
            {
                Title = "Comment Liked",
                Message = $"{actor.FullName} liked your comment",
                UserId = comment.UserId,
                PostId = comment.PostId,
                CommentId = comment.Id,
                GroupId = post.GroupId,
                Type = NotificationType.CommentLiked,
                CreatedAt = DateTime.UtcNow
            };

            context.Notifications.Add(notification);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Follows the comment-like path, differing only in title, message and type.
        /// </summary>
        public async Task CreateCommentDislikeNotificationAsync(Comment comment, string actorUserId)
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            if (comment.UserId == actorUserId) return;

            var actor = await context.Users.FindAsync(actorUserId);
            if (actor == null) return;

            var post = await context.Posts.FindAsync(comment.PostId);
            if (post == null) return;

            var notification = new Notification
            {
                Title = "Comment Disliked",
                Message = $"{actor.FullName} disliked your comment",
                UserId = comment.UserId,
                PostId = comment.PostId,
                CommentId = comment.Id,
                GroupId = post.GroupId,
                Type = NotificationType.CommentDisliked,
                CreatedAt = DateTime.UtcNow
            };

            context.Notifications.Add(notification);
            await context.SaveChangesAsync();
        }

        public async Task CreateEventNotificationAsync(Event @event)
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // Both the Group navigation and GroupId must be set. An event passed without its Group
            // loaded writes nothing, even when GroupId has a value.
            if (@event.Group != null && @event.GroupId != null)
            {
                var group = await context.Groups
                    .Include(g => g.Members)
                    .FirstOrDefaultAsync(g => g.Id == @event.GroupId);

                if (group == null) return;

                var creator = await context.Users.FindAsync(@event.CreatorId);
                if (creator == null) return;

                // One row is added per member, skipping the creator. For example, a five-member
                // group that includes the creator yields four rows.
                foreach (var member in group.Members)
                {
                    if (member.Id == @event.CreatorId) continue;

                    var notification = new Notification
                    {
                        Title = "New Event Created",
                        Message = $"{creator.FullName} created a new event: {@event.Title}",
                        UserId = member.Id,
                        GroupId = @event.GroupId,
                        EventId = @event.Id,
                        Type = NotificationType.EventCreated,
                        CreatedAt = DateTime.UtcNow
                    };

                    context.Notifications.Add(notification);
                }

                // A single save commits every member's row together. With no members other than
                // the creator, nothing is written.
                await context.SaveChangesAsync();
            }
        }
    }
}
