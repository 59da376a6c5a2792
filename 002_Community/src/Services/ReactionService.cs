/*
 * Stores each user's reaction to a post or a comment through Entity Framework, with one DbContext
 * per call from _contextFactory. Lookups find a user's reaction by PostId or CommentId together
 * with UserId and take the first match, so the toggle methods treat it as one reaction per user
 * per target. Toggling the same type removes the reaction, and a different type replaces the type
 * in place. When there is no reaction yet, one is created once the post or comment is found. The
 * post and comment halves follow the same steps and differ only in the key they filter on.
 */
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public partial class ReactionService : IReactionService
    {
        public async Task<Reaction?> GetPostReactionAsync(int postId, string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Null when the user has not reacted to this post.
            return await context.Reactions
                .FirstOrDefaultAsync(r => r.PostId == postId && r.UserId == userId);
        }

        public async Task<Reaction> TogglePostReactionAsync(int postId, string userId, ReactionType type)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var existingReaction = await context.Reactions
                .FirstOrDefaultAsync(r => r.PostId == postId && r.UserId == userId);

            // Example: a user whose reaction on post 7 has type A sends A again, so the row is
            // deleted and null returned; sending type B instead changes Type on that same row and
            // keeps its original ReactedAt.
            if (existingReaction != null)
            {
                // If user clicks the same reaction type, remove it
                if (existingReaction.Type == type)
                {
                    context.Reactions.Remove(existingReaction);
                    await context.SaveChangesAsync();
                    // Null here signals that the reaction is now removed.
                    return null;
                }
                else
                {
                    // If user clicks a different reaction type, update it
                    existingReaction.Type = type;
                    context.Reactions.Update(existingReaction);
                    await context.SaveChangesAsync();
                    return existingReaction;
                }
            }
            else
            {
                // Create new reaction if one doesn't exist
                var post = await context.Posts.FindAsync(postId);
                // A post id with no row creates nothing and returns null.
                if (post == null) return null;

                var reaction = new Reaction
                {
                    UserId = userId,
                    Type = type,
                    PostId = postId,
                    ReactedAt = DateTime.UtcNow
                };

                context.Reactions.Add(reaction);
                await context.SaveChangesAsync();
                return reaction;
            }
        }

        public async Task<bool> DeletePostReactionAsync(int postId, string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var reaction = await context.Reactions
                .FirstOrDefaultAsync(r => r.PostId == postId && r.UserId == userId);

            // False means there was nothing to delete.
            if (reaction == null) return false;

            context.Reactions.Remove(reaction);
            await context.SaveChangesAsync();
            return true;
        }

        // Comment reactions implementation
        public async Task<Reaction?> GetCommentReactionAsync(int commentId, string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Reactions
                .FirstOrDefaultAsync(r => r.CommentId == commentId && r.UserId == userId);
        }

        public async Task<Reaction?> ToggleCommentReactionAsync(int commentId, string userId, ReactionType type)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var existingReaction = await context.Reactions
                .FirstOrDefaultAsync(r => r.CommentId == commentId && r.UserId == userId);

            if (existingReaction != null)
            {
                // If user clicks the same reaction type, remove it
                if (existingReaction.Type == type)
                {
                    context.Reactions.Remove(existingReaction);
                    await context.SaveChangesAsync();
                    return null;
                }
                else
                {
                    // If user clicks a different reaction type, update it
                    existingReaction.Type = type;
                    context.Reactions.Update(existingReaction);
                    await context.SaveChangesAsync();
                    return existingReaction;
                }
            }
            else
            {
                // Create new reaction
                var comment = await context.Comments.FindAsync(commentId);
                // A comment id with no row creates nothing and returns null, as in the post case.
                if (comment == null) return null;

                var reaction = new Reaction
                {
                    UserId = userId,
                    Type = type,
                    CommentId = commentId,
                    ReactedAt = DateTime.UtcNow
                };

                context.Reactions.Add(reaction);
                await context.SaveChangesAsync();
                return reaction;
            }
        }

        public async Task<bool> DeleteCommentReactionAsync(int commentId, string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var reaction = await context.Reactions
                .FirstOrDefaultAsync(r => r.CommentId == commentId && r.UserId == userId);

            // False means the user had no reaction on this comment.
            if (reaction == null) return false;

            context.Reactions.Remove(reaction);
            await context.SaveChangesAsync();
            return true;
        }
    }
}
