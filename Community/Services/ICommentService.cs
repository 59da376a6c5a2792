/*
 * Contract for listing a post's comments and for creating, fetching, updating and deleting single
 * comments by id.
 */
using Community.Models;

namespace Community.Services
{
    public interface ICommentService
    {
        Task<IEnumerable<Comment>> GetCommentsByPostIdAsync(int postId);
        Task<Comment> CreateCommentAsync(Comment comment);
        Task<Comment> GetCommentByIdAsync(int id);
        Task<Comment> UpdateCommentAsync(Comment comment);
        Task DeleteCommentAsync(int id);
    }
}
