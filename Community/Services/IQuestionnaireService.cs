/*
 * Declares asynchronous questionnaire operations: lookup by id or post id, creation, adding text
 * options, voting and counting votes.
 */
using Community.Models;

namespace Community.Services
{
    public interface IQuestionnaireService
    {
        Task<Questionnaire> GetQuestionnaireByIdAsync(int id);
        Task<Questionnaire> GetQuestionnaireByPostIdAsync(int postId);
        Task<Questionnaire> CreateQuestionnaireAsync(Questionnaire questionnaire);
        Task<QuestionnaireOption> AddOptionAsync(int questionnaireId, string optionText);
        /// <summary>
        /// Votes target an option id, while HasUserVotedAsync and GetTotalVotesAsync work at
        /// questionnaire level.
        /// </summary>
        Task<QuestionnaireVote> VoteForOptionAsync(int optionId, string userId);
        Task<bool> HasUserVotedAsync(int questionnaireId, string userId);
        Task<QuestionnaireOption> GetOptionByIdAsync(int optionId);
        Task<int> GetTotalVotesAsync(int questionnaireId);
    }
}
