/*
 * Manages groups and their memberships: listing and loading groups, creating a group with its
 * creator enrolled as first member, joining by id or by join code, and keeping a per-group list of
 * moderator user ids. Joining by code resolves the code to a group and then hands off to the
 * id-based join, so both paths share the same duplicate and visibility checks. Moderator promotion
 * requires an existing membership row, while removal and lookups only consult the group's
 * Moderators collection.
 */
using Microsoft.EntityFrameworkCore;
using Community.Data;
using Community.Models;

namespace Community.Services
{
    public partial class GroupService : IGroupService
    {
        public async Task<List<Group>> GetPublicGroupsAsync()
        {
            // Only groups whose VisibilityStatus is Visible are returned; every other status is
            // filtered out in the database query.
            return await _context.Groups
                .Where(g => g.VisibilityStatus == VisibilityStatus.Visible)
                .ToListAsync();
        }

        public async Task<Group?> GetGroupByIdAsync(int id)
        {
            // Returns null when no group has the id; unlike GetPublicGroupsAsync, no visibility
            // filter applies here.
            return await _context.Groups
                .FirstOrDefaultAsync(g => g.Id == id);
        }

        public async Task<Group> CreateGroupAsync(Group group, string userId)
        {
            // Generate unique join code
            group.JoinCode = await GenerateUniqueJoinCode();
            group.CreatedAt = DateTime.UtcNow;
            
            _context.Groups.Add(group);
            // The group is saved first so that group.Id holds its stored key, which the membership
            // row below needs as its GroupId.
            await _context.SaveChangesAsync();

            // Add the creator as a member
            var membership = new Group_Member
            {
                GroupId = group.Id,
                UserId = userId
            };
            _context.Group_Members.Add(membership);
            // The creator's membership is persisted in its own save, after the group's save has
            // completed.
            await _context.SaveChangesAsync();

            return group;
        }

        public async Task<Group> UpdateGroupAsync(Group group)
        {
            // Update marks the whole entity as modified, so every property of the passed group is
            // written, not only changed ones.
            _context.Groups.Update(group);
            await _context.SaveChangesAsync();
            return group;
        }

        public async Task<bool> JoinGroupAsync(int groupId, string userId)
        {
            var existingMembership = await _context.Group_Members
                .FirstOrDefaultAsync(gm => gm.GroupId == groupId && gm.UserId == userId);

            // A repeat join returns false and adds no second membership row.
            if (existingMembership != null)
                return false;

            var group = await _context.Groups.FindAsync(groupId);
            // A missing group or any status other than Visible also gives false, so direct joins
            // are limited to visible groups.
            if (group == null || group.VisibilityStatus != VisibilityStatus.Visible)
                return false;

            var membership = new Group_Member
            {
                GroupId = groupId,
                UserId = userId
            };

            _context.Group_Members.Add(membership);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> JoinGroupByCodeAsync(string code, string userId)
        {
            var group = await _context.Groups
                .FirstOrDefaultAsync(g => g.JoinCode == code);

            if (group == null || group.VisibilityStatus != VisibilityStatus.Visible)
                return false;

            // Delegates to JoinGroupAsync, so false here can also mean the user is already a
            // member.
            return await JoinGroupAsync(group.Id, userId);
        }

        public async Task<bool> IsUserGroupMemberAsync(int groupId, string userId)
        {
            return await _context.Group_Members
                .AnyAsync(gm => gm.GroupId == groupId && gm.UserId == userId);
        }

        public async Task<List<Group>> GetUserGroupsAsync(string userId)
        {
            // Projects each of the user's membership rows to its Group; a user with no memberships
            // gets an empty list.
            return await _context.Group_Members
                .Where(gm => gm.UserId == userId)
                .Select(gm => gm.Group)
                .ToListAsync();
        }

        public async Task<string> RegenerateJoinCodeAsync(int groupId)
        {
            var group = await _context.Groups.FindAsync(groupId);
            // An unknown id yields an empty string, which callers can test to detect failure.
            if (group == null)
                return string.Empty;

            // The group is tracked from FindAsync, so assigning and saving updates it in place;
            // the old code no longer matches in JoinGroupByCodeAsync.
            group.JoinCode = await GenerateUniqueJoinCode();
            await _context.SaveChangesAsync();
            return group.JoinCode;
        }

        public async Task<bool> AddModeratorAsync(int groupId, string userId)
        {
            // Check if user is a member of the group
            var membership = await _context.Group_Members
                .FirstOrDefaultAsync(gm => gm.GroupId == groupId && gm.UserId == userId);
            
            // Only current members can become moderators; a non-member gets false and nothing is
            // saved.
            if (membership == null)
                return false;

            var group = await _context.Groups.FindAsync(groupId);
            if (group == null)
                return false;

            group.Moderators.Add(userId);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> RemoveModeratorAsync(int groupId, string userId)
        {
            var group = await _context.Groups.FindAsync(groupId);
            if (group == null)
                return false;

            // The id is removed without checking it was present, so true only means the group
            // exists.
            group.Moderators.Remove(userId);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<List<ApplicationUser>> GetGroupModeratorsAsync(int groupId)
        {
            var group = await _context.Groups.FirstOrDefaultAsync(g => g.Id == groupId);
            if (group == null)
                return new List<ApplicationUser>();

                    // Users are matched against the Moderators list of the group loaded above; an
                    // empty list gives no users.
                    return await _context.Users
            .Where(u => group.Moderators.Contains(u.Id))
            .ToListAsync();
        }

        public async Task<bool> IsUserModeratorAsync(int groupId, string userId)
        {
            var group = await _context.Groups.FirstOrDefaultAsync(g => g.Id == groupId);
            if (group == null)
                return false;

            // Checks the loaded group's Moderators only, not the membership table.
            return group.Moderators.Contains(userId);
        }


    }
}
