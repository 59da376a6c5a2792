/*
 * Entity Framework Core data access for polls attached to posts. It loads a questionnaire with its
 * options and votes, creates questionnaires and options, and records votes. Every writing method
 * works on the injected context and saves immediately, so each call commits on its own. Voting
 * uses HasUserVotedAsync and a vote lookup across all options of the same questionnaire, so
 * changing a choice replaces the earlier vote instead of adding a second.
 */
using Community.Data;
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Services
{
    public class QuestionnaireService : IQuestionnaireService
    {
        private readonly ApplicationDbContext _context;

        public QuestionnaireService(ApplicationDbContext context)
        {
            _context = context;
        }

        public async Task<Questionnaire?> GetQuestionnaireByIdAsync(int id)
        {
            // Eager-loads options and their votes so tallies can be computed in memory; returns
            // null when the id is unknown.
            return await _context.Questionnaires
                .Include(q => q.Options)
                .ThenInclude(o => o.Votes)
                .FirstOrDefaultAsync(q => q.Id == id);
        }

        public async Task<Questionnaire?> GetQuestionnaireByPostIdAsync(int postId)
        {
            // Same as the lookup by id, but keyed on the owning post, and it also loads each
            // voter's user for showing who voted.
            return await _context.Questionnaires
                .Include(q => q.Options)
                .ThenInclude(o => o.Votes)
                .ThenInclude(v => v.User)
                .FirstOrDefaultAsync(q => q.PostId == postId);
        }

        public async Task<Questionnaire> CreateQuestionnaireAsync(Questionnaire questionnaire)
        {
            _context.Questionnaires.Add(questionnaire);
            await _context.SaveChangesAsync();
            return questionnaire;
        }

        public async Task<QuestionnaireOption> AddOptionAsync(int questionnaireId, string optionText)
        {
            var option = new QuestionnaireOption
            {
                QuestionnaireId = questionnaireId,
                Text = optionText
            };

            _context.QuestionnaireOptions.Add(option);
            await _context.SaveChangesAsync();
            return option;
        }

        public async Task<QuestionnaireVote> VoteForOptionAsync(int optionId, string userId)
        {
            var option = await _context.QuestionnaireOptions
                .Include(o => o.Questionnaire)
                .FirstOrDefaultAsync(o => o.Id == optionId);

            // An unknown option id is reported as an exception rather than a null result.
            if (option == null)
                throw new ArgumentException("Option not found");

            // Remove existing vote if any
            var hasVoted = await HasUserVotedAsync(option.QuestionnaireId, userId);
            // A user's earlier vote on any option of this questionnaire is deleted and saved
            // first. Switching from option A to B therefore removes the vote on A before adding
            // one on B, and repeating a vote for A deletes it and re-adds it with a new timestamp.
            if (hasVoted)
            {
                var existingVote = await _context.QuestionnaireVotes
                    .FirstOrDefaultAsync(v => v.QuestionnaireOption.QuestionnaireId == option.QuestionnaireId 
                        && v.UserId == userId);
                if (existingVote != null)
                {
                    _context.QuestionnaireVotes.Remove(existingVote);
                    await _context.SaveChangesAsync();
                }
            }

            // Add new vote
            var vote = new QuestionnaireVote
            {
                QuestionnaireOptionId = optionId,
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            };

            _context.QuestionnaireVotes.Add(vote);
            await _context.SaveChangesAsync();
            return vote;
        }

        public async Task<bool> HasUserVotedAsync(int questionnaireId, string userId)
        {
            return await _context.QuestionnaireVotes
                .AnyAsync(v => v.QuestionnaireOption.QuestionnaireId == questionnaireId 
                    && v.UserId == userId);
        }

        public async Task<QuestionnaireOption?> GetOptionByIdAsync(int optionId)
        {
            return await _context.QuestionnaireOptions
                .Include(o => o.Votes)
                .FirstOrDefaultAsync(o => o.Id == optionId);
        }

        /// <summary>
        /// Counts votes across all options of the questionnaire through the option navigation; the
        /// result is zero when there are no votes or the questionnaire does not exist.
        /// </summary>
        public async Task<int> GetTotalVotesAsync(int questionnaireId)
        {
            return await _context.QuestionnaireVotes
                .CountAsync(v => v.QuestionnaireOption.QuestionnaireId == questionnaireId);
        }
    }
} 
