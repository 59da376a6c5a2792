/*
 * Reads, creates, updates and deletes comments through _repository, and creating a comment also
 * raises a notification about it.
 */
using Community.Data;
using Community.Models;

namespace Community.Services;

public partial class CommentService : ICommentService
{
    public async Task<IEnumerable<Comment>> GetCommentsByPostIdAsync(int postId)
    {
        return await _repository.GetCommentsForPost(postId);
    }

    public async Task<Comment> CreateCommentAsync(Comment comment)
    {
        // If saving the comment fails, the exception ends the method before any notification is
        // created.
        var created = await _repository.AddComment(comment);
        // The comment is saved first so the notification can reference its Id.
        await _notificationService.CreateCommentNotificationAsync(created);
        // If creating the notification throws, the comment is already saved but the exception
        // still reaches the caller.
        return created;
    }

    public async Task<Comment> GetCommentByIdAsync(int id)
    {
        return await _repository.GetComment(id);
    }

    public async Task<Comment> UpdateCommentAsync(Comment comment)
    {
        // The id to update is taken from the comment itself, so comment.Id must identify an
        // existing comment.
        return await _repository.UpdateComment(comment.Id, comment);
    }

    public async Task DeleteCommentAsync(int id)
    {
        await _repository.DeleteComment(id);
    }
}
