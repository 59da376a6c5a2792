/*
 * Declares asynchronous reaction operations for posts and for comments, each offering the same
 * get, toggle and delete trio keyed by target id and user id.
 */
using Community.Models;

namespace Community.Services
{
    public interface IReactionService
    {
        Task<Reaction> GetPostReactionAsync(int postId, string userId);
        Task<Reaction> TogglePostReactionAsync(int postId, string userId, ReactionType type);
        Task<bool> DeletePostReactionAsync(int postId, string userId);
        
        Task<Reaction> GetCommentReactionAsync(int commentId, string userId);
        Task<Reaction> ToggleCommentReactionAsync(int commentId, string userId, ReactionType type);
        Task<bool> DeleteCommentReactionAsync(int commentId, string userId);
    }
}
