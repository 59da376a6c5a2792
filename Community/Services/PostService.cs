/*
 * Loads and saves posts through Entity Framework, opening a fresh DbContext from _contextFactory
 * in each method and disposing it on return. The read methods eager-load the author, the group,
 * comments with their users and reactions, the post's reactions, and the questionnaire with its
 * options and votes. The lists come back newest first by CreatedAt. Deletion is soft: it sets
 * IsDeleted and DeletedAt. The per-user, per-group and timeline queries exclude such rows, while
 * GetAllPostsAsync and GetPostByIdAsync apply no such filter.
 */
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public partial class PostService : IPostService
    {
        public async Task<IEnumerable<Post>> GetAllPostsAsync()
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Comments are included twice so that both their users and their reactions are loaded,
            // because each ThenInclude branch needs its own Include.
            return await context.Posts
                .Include(p => p.User)
                .Include(p => p.Group)
                .Include(p => p.Comments).ThenInclude(c => c.User)
                .Include(p => p.Comments).ThenInclude(c => c.Reactions)
                .Include(p => p.Reactions)
                .Include(p => p.Questionnaire).ThenInclude(q => q!.Options).ThenInclude(o => o.Votes)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }

        public async Task<Post> GetPostByIdAsync(int id)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Returns null when no post has this id, and returns soft-deleted posts as well.
            return await context.Posts
                .Include(p => p.User)
                .Include(p => p.Group)
                .Include(p => p.Comments).ThenInclude(c => c.User)
                .Include(p => p.Comments).ThenInclude(c => c.Reactions)
                .Include(p => p.Reactions)
                .Include(p => p.Questionnaire).ThenInclude(q => q!.Options).ThenInclude(o => o.Votes)
                .FirstOrDefaultAsync(p => p.Id == id);
        }

        public async Task<Post> CreatePostAsync(Post post)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // After saving, any store-generated key is written back onto the passed-in post, which
            // is returned as is.
            context.Posts.Add(post);
            await context.SaveChangesAsync();
            return post;
        }

        public async Task<Post> UpdatePostAsync(Post post)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only Text, MediaData and MediaType are copied from the argument; the other fields of
            // the stored post keep their values.
            var existingPost = await context.Posts.FindAsync(post.Id);

            if (existingPost != null)
            {
                // Because of this, editing a soft-deleted post brings it back into the filtered
                // queries.
                existingPost.IsDeleted = false; // Ensure post is not deleted
                existingPost.Text = post.Text;
                existingPost.MediaData = post.MediaData;
                existingPost.MediaType = post.MediaType;
                existingPost.UpdatedAt = DateTime.UtcNow;

                context.Posts.Update(existingPost);
                await context.SaveChangesAsync();
                return existingPost;
            }
            // Null means no post with that id exists.
            return null;
        }

        public async Task DeletePostAsync(int id)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // An unknown id is ignored without error.
            var post = await context.Posts.FindAsync(id);
            if (post != null)
            {
                // Soft delete - mark as deleted
                post.IsDeleted = true;
                post.DeletedAt = DateTime.UtcNow;
                context.Posts.Update(post);
                await context.SaveChangesAsync();
            }
        }

        public async Task<IEnumerable<Post>> GetPostsByUserIdAsync(string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Returns only this user's posts that are not soft-deleted, including ones they wrote
            // in groups.
            return await context.Posts
                .Include(p => p.User)
                .Include(p => p.Group)
                .Include(p => p.Comments).ThenInclude(c => c.User)
                .Include(p => p.Comments).ThenInclude(c => c.Reactions)
                .Include(p => p.Reactions)
                .Include(p => p.Questionnaire).ThenInclude(q => q!.Options).ThenInclude(o => o.Votes)
                .Where(p => p.UserId == userId && !p.IsDeleted)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }

        public async Task<IEnumerable<Post>> GetPostsByGroupIdAsync(int groupId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Returns only this group's posts that are not soft-deleted, from any author.
            return await context.Posts
                .Include(p => p.User)
                .Include(p => p.Group)
                .Include(p => p.Comments).ThenInclude(c => c.User)
                .Include(p => p.Comments).ThenInclude(c => c.Reactions)
                .Include(p => p.Reactions)
                .Include(p => p.Questionnaire).ThenInclude(q => q!.Options).ThenInclude(o => o.Votes)
                .Where(p => p.GroupId == groupId && !p.IsDeleted)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// Overwrites any GroupId the caller set.
        /// </summary>
        public async Task<Post> CreateGroupPostAsync(Post post, int groupId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            post.GroupId = groupId;
            context.Posts.Add(post);
            await context.SaveChangesAsync();
            return post;
        }

        /// <summary>
        /// The three conditions are OR-ed, so a post matching more than one still appears once;
        /// deleted posts are left out.
        /// </summary>
        public async Task<IEnumerable<Post>> GetTimelinePostsForUserAsync(string userId)
        {
            // Group membership is tested through Group.Members by user Id. Example: for user u who
            // is a member of group 2 only, another user's post in group 5 is left out, a post with
            // no group by anyone is kept, and u's own post in group 5 is kept through the first
            // condition.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Get posts from:
            // 1. User's own posts
            // 2. Public posts (those without a group) from all users
            // 3. Group posts from groups the user is a member of
            return await context.Posts
                .Include(p => p.User)
                .Include(p => p.Group)
                .Include(p => p.Comments).ThenInclude(c => c.User)
                .Include(p => p.Comments).ThenInclude(c => c.Reactions)
                .Include(p => p.Reactions)
                .Include(p => p.Questionnaire).ThenInclude(q => q!.Options).ThenInclude(o => o.Votes)
                .Where(p => !p.IsDeleted && (
                    p.UserId == userId ||
                    p.GroupId == null ||
                    (p.GroupId != null && p.Group!.Members.Any(m => m.Id == userId))))
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }
    }
}
