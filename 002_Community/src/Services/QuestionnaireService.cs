/*
 * Reads and writes polls and their votes through Entity Framework. Each method creates a fresh
 * DbContext from _contextFactory and disposes it on return, so the entities it returns are no
 * longer tracked. The lookups eager-load the post, the options, each option's votes with their
 * users, and the poll's votes. Voting keeps at most one vote per user per questionnaire: it looks
 * for an existing vote through the option's QuestionnaireId and moves that vote rather than adding
 * another.
 */
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public partial class QuestionnaireService : IQuestionnaireService
    {
        public async Task<Questionnaire> GetQuestionnaireByIdAsync(int id)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Returns null when no questionnaire has this id.
            return await context.Questionnaires
                .Include(q => q.Post)
                .Include(q => q.Options)
                .ThenInclude(o => o.Votes)
                .ThenInclude(v => v.User)
                .Include(q => q.Votes)
                .FirstOrDefaultAsync(q => q.Id == id);
        }

        public async Task<Questionnaire> GetQuestionnaireByPostIdAsync(int postId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Matches on PostId, so it yields the first questionnaire attached to that post, or
            // null.
            return await context.Questionnaires
                .Include(q => q.Post)
                .Include(q => q.Options)
                .ThenInclude(o => o.Votes)
                .ThenInclude(v => v.User)
                .Include(q => q.Votes)
                .FirstOrDefaultAsync(q => q.PostId == postId);
        }

        public async Task<Questionnaire> CreateQuestionnaireAsync(Questionnaire questionnaire)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            context.Questionnaires.Add(questionnaire);
            await context.SaveChangesAsync();
            return questionnaire;
        }

        public async Task<QuestionnaireOption> AddOptionAsync(int questionnaireId, string optionText)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var option = new QuestionnaireOption
            {
                QuestionnaireId = questionnaireId,
                OptionText = optionText
            };

            context.QuestionnaireOptions.Add(option);
            await context.SaveChangesAsync();
            return option;
        }

        public async Task<QuestionnaireVote> VoteForOptionAsync(int optionId, string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var option = await context.QuestionnaireOptions
                .Include(o => o.Questionnaire)
                .FirstOrDefaultAsync(o => o.Id == optionId);

            // An unknown option id ends the call with null and writes nothing.
            if (option == null) return null;

            // Check if user has already voted in this questionnaire
            var existingVote = await context.QuestionnaireVotes
                .FirstOrDefaultAsync(v => v.UserId == userId &&
                    v.Option.QuestionnaireId == option.QuestionnaireId);

            // Example: a user whose vote is on option 3 of questionnaire 1 now picks option 4 of
            // the same questionnaire; the existing row's OptionId becomes 4 and VotedAt is
            // refreshed, so the user still has one vote there.
            if (existingVote != null)
            {
                // Update existing vote
                existingVote.OptionId = optionId;
                existingVote.VotedAt = DateTime.UtcNow;
                context.QuestionnaireVotes.Update(existingVote);
            }
            else
            {
                // Create new vote
                var vote = new QuestionnaireVote
                {
                    OptionId = optionId,
                    UserId = userId
                };
                context.QuestionnaireVotes.Add(vote);
            }

            await context.SaveChangesAsync();
            // A moved vote is returned directly; a newly added one is read back by user and option
            // after saving.
            return existingVote ?? await context.QuestionnaireVotes
                .FirstOrDefaultAsync(v => v.UserId == userId && v.OptionId == optionId);
        }

        public async Task<bool> HasUserVotedAsync(int questionnaireId, string userId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Votes are matched through their option's QuestionnaireId, the same test
            // VoteForOptionAsync uses to find an existing vote.
            return await context.QuestionnaireVotes
                .AnyAsync(v => v.UserId == userId && v.Option.QuestionnaireId == questionnaireId);
        }

        public async Task<QuestionnaireOption> GetOptionByIdAsync(int optionId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            return await context.QuestionnaireOptions
                .Include(o => o.Questionnaire)
                .Include(o => o.Votes)
                .FirstOrDefaultAsync(o => o.Id == optionId);
        }

        public async Task<int> GetTotalVotesAsync(int questionnaireId)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Counts vote rows across all options of the questionnaire; the result is 0 when the
            // questionnaire has no votes or does not exist.
            return await context.QuestionnaireVotes
                .Where(v => v.Option.QuestionnaireId == questionnaireId)
                .CountAsync();
        }
    }
}
