/*
 * Declares the asynchronous contract for groups: public listing, creation tied to a user id,
 * joining by group id or by a string code, membership checks and moderator management.
 */
using Community.Models;

namespace Community.Services
{
    public interface IGroupService
    {
        Task<List<Group>> GetPublicGroupsAsync();
        Task<Group> GetGroupByIdAsync(int id);
        Task<Group> CreateGroupAsync(Group group, string userId);
        Task<Group> UpdateGroupAsync(Group group);
        Task<bool> JoinGroupAsync(int groupId, string userId);
        /// <summary>
        /// Unlike JoinGroupAsync, this takes no group id, only the code string and the user id.
        /// </summary>
        Task<bool> JoinGroupByCodeAsync(string code, string userId);
        Task<bool> IsUserGroupMemberAsync(int groupId, string userId);
        Task<List<Group>> GetUserGroupsAsync(string userId);
        Task<string> RegenerateJoinCodeAsync(int groupId);
        Task<bool> AddModeratorAsync(int groupId, string userId);
        Task<bool> RemoveModeratorAsync(int groupId, string userId);
        Task<List<ApplicationUser>> GetGroupModeratorsAsync(int groupId);
        Task<bool> IsUserModeratorAsync(int groupId, string userId);
    }
}
