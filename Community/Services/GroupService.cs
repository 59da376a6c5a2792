/*
 * Manages community groups through the Entity Framework context: it lists, creates and updates
 * groups, handles membership by group id or by join code, and grants or revokes moderator rights.
 * Creating a group first saves it so the database assigns an id, then adds the owner as a member
 * through the same join path that other users take. Most public methods first call
 * EnsureInitializedAsync, which loads a default group image once per service instance and keeps it
 * in a field for later group creations. Many methods catch every exception, write it to the
 * console and return false, an empty list or null, so a negative result can also mean a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Community.Data;
using Community.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public class GroupService : IGroupService
    {
        private readonly ApplicationDbContext _context;
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Holds the default image as a PNG data URI once loaded, and is copied into new groups
        /// that arrive without an image.
        /// </summary>
        private string defaultImageBase64 = "";
        /// <summary>
        /// Set only after the load attempt finishes, so later calls on the same instance skip
        /// reading the file.
        /// </summary>
        private bool isInitialized = false;

        public GroupService(ApplicationDbContext context, IWebHostEnvironment env)
        {
            _context = context;
            _env = env;
        }

        private async Task EnsureInitializedAsync()
        {
            if (!isInitialized)
            {
                await LoadDefaultImageAsync();
                isInitialized = true;
            }
        }

        public async Task<List<Group>> GetPublicGroupsAsync()
        {
            try
            {
                await EnsureInitializedAsync();
                // Only groups with IsPrivate false are returned, with Owner and Members loaded for
                // display.
                return await _context.Groups
                    .Where(g => !g.IsPrivate)
                    .Include(g => g.Owner)
                    .Include(g => g.Members)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in GetPublicGroupsAsync: {ex.Message}");
                return new List<Group>();
            }
        }

        /// <summary>
        /// Returns null when no group has the id, and loads Owner, Moderators and Members in one
        /// query.
        /// </summary>
        public async Task<Group> GetGroupByIdAsync(int id)
        {
            return await _context.Groups
                .Include(g => g.Owner)
                .Include(g => g.Moderators)
                .Include(g => g.Members)
                .FirstOrDefaultAsync(g => g.Id == id);
        }

        public async Task<Group> CreateGroupAsync(Group group, string userId)
        {
            await EnsureInitializedAsync();

            // The join code is 32 characters long, the same length that RegenerateJoinCodeAsync
            // uses.
            group.OwnerId = userId;
            group.JoinCode = GenerateJoinCode(32);

            if (string.IsNullOrEmpty(group.ImageData))
            {
                group.ImageData = defaultImageBase64;
            }

            await _context.Groups.AddAsync(group);
            // Saving here assigns group.Id, which JoinGroupAsync needs to find the new group, so
            // the save must come before the join.
            await _context.SaveChangesAsync();

            // Adds the creator to Members, and the bool result is ignored; ownership alone also
            // passes IsUserModeratorAsync.
            await JoinGroupAsync(group.Id, userId);

            return group;
        }

        public async Task<Group> UpdateGroupAsync(Group group)
        {
            var existingGroup = await _context.Groups
                .Include(g => g.Owner)
                .Include(g => g.Moderators)
                .Include(g => g.Members)
                .FirstOrDefaultAsync(g => g.Id == group.Id);

            if (existingGroup == null)
            {
                return null;
            }

            // Only Name, IsPrivate and ImageData are copied from the incoming object; the owner,
            // join code and member lists stay unchanged.
            existingGroup.Name = group.Name;
            existingGroup.IsPrivate = group.IsPrivate;

            // A null or empty incoming image keeps the stored one, so a form without an upload
            // does not clear the picture.
            if (!string.IsNullOrEmpty(group.ImageData))
            {
                existingGroup.ImageData = group.ImageData;
            }

            await _context.SaveChangesAsync();
            return existingGroup;
        }

        /// <summary>
        /// Returns false when the user is already a member or when the group or user is missing;
        /// unlike most methods here, it does not catch exceptions itself.
        /// </summary>
        public async Task<bool> JoinGroupAsync(int groupId, string userId)
        {
            // Check if user is already a member
            if (await IsUserGroupMemberAsync(groupId, userId))
            {
                return false;
            }

            var group = await _context.Groups
                .Include(g => g.Members)
                .FirstOrDefaultAsync(g => g.Id == groupId);

            var user = await _context.Users.FindAsync(userId);

            if (group == null || user == null)
            {
                return false;
            }

            // Adding the user to the navigation collection lets EF write the membership row on
            // save.
            group.Members.Add(user);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> JoinGroupByCodeAsync(string code, string userId)
        {
            try
            {
                await EnsureInitializedAsync();

                if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(userId))
                {
                    return false;
                }

                // The code must match exactly, so a code that has been regenerated no longer finds
                // the group.
                var group = await _context.Groups
                    .FirstOrDefaultAsync(g => g.JoinCode == code);

                if (group == null)
                {
                    return false;
                }

                return await JoinGroupAsync(group.Id, userId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in JoinGroupByCodeAsync: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> IsUserGroupMemberAsync(int groupId, string userId)
        {
            try
            {
                await EnsureInitializedAsync();

                // Ids of zero or less are rejected before any query runs.
                if (string.IsNullOrEmpty(userId) || groupId <= 0)
                {
                    return false;
                }

                var group = await _context.Groups
                    .Include(g => g.Members)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (group == null)
                {
                    return false;
                }

                // Membership is checked in memory on the loaded Members collection by comparing
                // user ids.
                return group.Members.Any(m => m.Id == userId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in IsUserGroupMemberAsync: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Members is included so the returned groups already carry their member lists; a user in
        /// no group gets an empty list.
        /// </summary>
        public async Task<List<Group>> GetUserGroupsAsync(string userId)
        {
            return await _context.Groups
                .Include(g => g.Members)
                .Where(g => g.Members.Any(m => m.Id == userId))
                .ToListAsync();
        }

        public async Task<string> RegenerateJoinCodeAsync(int groupId)
        {
            // After a new code is generated, the old code stops matching in JoinGroupByCodeAsync.
            var group = await _context.Groups.FindAsync(groupId);
            if (group == null)
            {
                return null;
            }

            group.JoinCode = GenerateJoinCode(32);
            await _context.SaveChangesAsync();
            return group.JoinCode;
        }

        private string GenerateJoinCode(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Each of the length positions gets an independent index from GetInt32(36), which
            // returns 0 to 35, so a 32-character code has 36^32 possible values.
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }

        private async Task LoadDefaultImageAsync()
        {
            try
            {
                var defaultImagePath = Path.Combine(_env.WebRootPath, "images", "default-group.png");
                // When the file does not exist, the field keeps its empty starting value and new
                // groups get no default image.
                if (File.Exists(defaultImagePath))
                {
                    var imageBytes = await File.ReadAllBytesAsync(defaultImagePath);
                    defaultImageBase64 = "data:image/png;base64," + Convert.ToBase64String(imageBytes);
                }
            }
            catch
            {
                defaultImageBase64 = "";
            }
        }

        public async Task<bool> AddModeratorAsync(int groupId, string userId)
        {
            try
            {
                await EnsureInitializedAsync();

                // Only existing members can become moderators, so a non-member or an unknown group
                // gives false.
                if (!await IsUserGroupMemberAsync(groupId, userId))
                {
                    return false;
                }

                // IsUserModeratorAsync also returns true for the owner, so the owner is never
                // added to the Moderators collection here.
                if (await IsUserModeratorAsync(groupId, userId))
                {
                    // Calling this again for an existing moderator is harmless and reports
                    // success.
                    return true; // Return true since the desired state is achieved
                }

                var group = await _context.Groups
                    .Include(g => g.Moderators)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (group == null)
                {
                    return false;
                }

                var user = await _context.Users.FindAsync(userId);
                if (user == null)
                {
                    return false;
                }

                group.Moderators.Add(user);
                await _context.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in AddModeratorAsync: {ex.Message}");
                return false;
            }
        }


        public async Task<bool> RemoveModeratorAsync(int groupId, string userId)
        {
            try
            {
                await EnsureInitializedAsync();

                var group = await _context.Groups
                    .Include(g => g.Moderators)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (group == null)
                {
                    return false;
                }

                // Prevent removing the owner
                if (group.OwnerId == userId)
                {
                    return false;
                }

                var user = await _context.Users.FindAsync(userId);
                if (user == null)
                {
                    return false;
                }

                // The user must be in the loaded Moderators collection; otherwise nothing changes
                // and the method returns false.
                var userToRemove = group.Moderators.FirstOrDefault(m => m.Id == userId);
                if (userToRemove != null)
                {
                    group.Moderators.Remove(userToRemove);
                    await _context.SaveChangesAsync();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in RemoveModeratorAsync: {ex.Message}");
                return false;
            }
        }

        public async Task<List<ApplicationUser>> GetGroupModeratorsAsync(int groupId)
        {
            try
            {
                await EnsureInitializedAsync();

                var group = await _context.Groups
                    .Include(g => g.Moderators)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (group == null)
                {
                    return new List<ApplicationUser>();
                }

                // Only the Moderators collection is returned, so the owner appears here only if
                // the owner was also added to it.
                return group.Moderators.ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in GetGroupModeratorsAsync: {ex.Message}");
                return new List<ApplicationUser>();
            }
        }

        public async Task<bool> IsUserModeratorAsync(int groupId, string userId)
        {
            try
            {
                await EnsureInitializedAsync();

                if (string.IsNullOrEmpty(userId) || groupId <= 0)
                {
                    return false;
                }

                var group = await _context.Groups
                    .Include(g => g.Moderators)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (group == null)
                {
                    return false;
                }

                // Check if user is owner or moderator
                if (group.OwnerId == userId)
                {
                    return true;
                }

                return group.Moderators.Any(m => m.Id == userId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in IsUserModeratorAsync: {ex.Message}");
                return false;
            }
        }
    }
}
