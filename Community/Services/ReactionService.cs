/*
 * Manages a user's reaction on a post or a comment, stored in one Reactions table where either
 * PostId or CommentId is set. The public toggle methods look up the user's existing reaction and
 * the target, return null if the target is missing, and pass both to ToggleReactionAsync. That
 * helper removes a reaction picked again, switches one of a different type, or creates a new one.
 * After a switch or a creation it asks the notification service to notify the target's owner of
 * likes and dislikes. Each change is saved immediately.
 */
using Community.Data;
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public class ReactionService : IReactionService
    {
        private readonly ApplicationDbContext _context;
        private readonly INotificationService _notificationService;

        public ReactionService(ApplicationDbContext context, INotificationService notificationService)
        {
            _context = context;
            _notificationService = notificationService;
        }

        public async Task<Reaction?> GetPostReactionAsync(int postId, string userId)
        {
            return await _context.Reactions
                .FirstOrDefaultAsync(r => r.PostId == postId && r.UserId == userId);
        }

        /// <summary>
        /// Returns null both when the post does not exist and when the toggle removed the reaction,
        /// so the result alone does not tell these cases apart.
        /// </summary>
        public async Task<Reaction?> TogglePostReactionAsync(int postId, string userId, ReactionType type)
        {
            var existingReaction = await GetPostReactionAsync(postId, userId);
            var post = await _context.Posts.FindAsync(postId);

            if (post == null)
                return null;

            return await ToggleReactionAsync(existingReaction, userId, type, postId, null, post);
        }

        /// <summary>
        /// Returns false when the user has no reaction on the post; the toggle also calls it to
        /// undo a repeated reaction.
        /// </summary>
        public async Task<bool> DeletePostReactionAsync(int postId, string userId)
        {
            var reaction = await GetPostReactionAsync(postId, userId);
            if (reaction == null)
                return false;

            _context.Reactions.Remove(reaction);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<Reaction?> GetCommentReactionAsync(int commentId, string userId)
        {
            return await _context.Reactions
                .FirstOrDefaultAsync(r => r.CommentId == commentId && r.UserId == userId);
        }

        public async Task<Reaction?> ToggleCommentReactionAsync(int commentId, string userId, ReactionType type)
        {
            var existingReaction = await GetCommentReactionAsync(commentId, userId);
            var comment = await _context.Comments.FindAsync(commentId);

            if (comment == null)
                return null;

            // The comment goes in the last position with post left null, which selects the comment
            // branch for deletion and notifications in the helper.
            return await ToggleReactionAsync(existingReaction, userId, type, null, commentId, null, comment);
        }

        public async Task<bool> DeleteCommentReactionAsync(int commentId, string userId)
        {
            var reaction = await GetCommentReactionAsync(commentId, userId);
            if (reaction == null)
                return false;

            _context.Reactions.Remove(reaction);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Callers in this class pass either postId with post or commentId with comment. The id
        /// decides which delete runs, and the entity decides which notification is sent.
        /// </summary>
        private async Task<Reaction?> ToggleReactionAsync(
            Reaction? existingReaction,
            string userId,
            ReactionType type,
            int? postId = null,
            int? commentId = null,
            Post? post = null,
            Comment? comment = null)
        {
            if (existingReaction != null)
            {
                // If same reaction type, remove it
                if (existingReaction.Type == type)
                {
                    // Picking the same type again acts as an undo: the reaction is removed through
                    // the public delete method, which fetches it again by target and user, and no
                    // notification is sent.
                    if (postId.HasValue)
                        await DeletePostReactionAsync(postId.Value, userId);
                    else if (commentId.HasValue)
                        await DeleteCommentReactionAsync(commentId.Value, userId);

                    return null;
                }

                // Update existing reaction
                existingReaction.Type = type;
                // Changing the type, for example from Like to Dislike, keeps the same row and
                // refreshes its timestamp, then notifies as a new reaction would.
                existingReaction.CreatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();

                // Create notification for post/comment owner
                if (post != null)
                {
                    // Only Like and Dislike trigger notifications; any other reaction type is
                    // saved without one.
                    if (type == ReactionType.Like)
                        await _notificationService.CreatePostLikeNotificationAsync(post, userId);
                    else if (type == ReactionType.Dislike)
                        await _notificationService.CreatePostDislikeNotificationAsync(post, userId);
                }
                else if (comment != null)
                {
                    if (type == ReactionType.Like)
                        await _notificationService.CreateCommentLikeNotificationAsync(comment, userId);
                    else if (type == ReactionType.Dislike)
                        await _notificationService.CreateCommentDislikeNotificationAsync(comment, userId);
                }

                return existingReaction;
            }

            // Create new reaction
            var newReaction = new Reaction
            {
                PostId = postId,
                CommentId = commentId,
                UserId = userId,
                Type = type,
                CreatedAt = DateTime.UtcNow
            };

            // The new row stores the nullable ids as given, so a comment reaction has a null
            // PostId and a post reaction has a null CommentId.
            _context.Reactions.Add(newReaction);
            await _context.SaveChangesAsync();

            // Create notification for post/comment owner
            if (post != null)
            {
                if (type == ReactionType.Like)
                    await _notificationService.CreatePostLikeNotificationAsync(post, userId);
                else if (type == ReactionType.Dislike)
                    await _notificationService.CreatePostDislikeNotificationAsync(post, userId);
            }
            else if (comment != null)
            {
                if (type == ReactionType.Like)
                    await _notificationService.CreateCommentLikeNotificationAsync(comment, userId);
                else if (type == ReactionType.Dislike)
                    await _notificationService.CreateCommentDislikeNotificationAsync(comment, userId);
            }

            // The reaction is already saved before the notification calls run, so it stays stored
            // even if notifying fails.
            return newReaction;
        }
    }
} 
