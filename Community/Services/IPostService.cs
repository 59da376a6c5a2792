/*
 * Declares asynchronous post operations: queries returning IEnumerable for all posts, one user,
 * one group or a user's timeline, plus create, update and delete.
 */
using Community.Models;

namespace Community.Services
{
    public interface IPostService
    {
        Task<IEnumerable<Post>> GetAllPostsAsync();
        Task<Post> GetPostByIdAsync(int id);
        Task<Post> CreatePostAsync(Post post);
        Task<Post> UpdatePostAsync(Post post);
        Task DeletePostAsync(int id);
        Task<IEnumerable<Post>> GetPostsByUserIdAsync(string userId);
        Task<IEnumerable<Post>> GetPostsByGroupIdAsync(int groupId);
        /// <summary>
        /// The group id is passed separately from the post.
        /// </summary>
        Task<Post> CreateGroupPostAsync(Post post, int groupId);
        Task<IEnumerable<Post>> GetTimelinePostsForUserAsync(string userId);
    }
}
