/*
 * Models a poll on a post: a questionnaire owns options, each option owns the votes cast for it,
 * and each vote records the user and time; counts and percentages come from the votes loaded in
 * memory.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Community.Models
{
    public class Questionnaire
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public int PostId { get; set; }
        public ICollection<QuestionnaireOption> Options { get; set; } = new List<QuestionnaireOption>();
    }

    public class QuestionnaireOption
    {
        public int Id { get; set; }
        public int QuestionnaireId { get; set; }
        public Questionnaire? Questionnaire { get; set; }
        public string Text { get; set; } = string.Empty;
        public ICollection<QuestionnaireVote> Votes { get; set; } = new List<QuestionnaireVote>();

        /// <summary>
        /// Counts only the votes loaded into Votes, not the rows in the database.
        /// </summary>
        [NotMapped]
        public int VoteCount => Votes.Count;

        /// <summary>
        /// This option's share of totalVotes in whole percent; 0 when there are no votes.
        /// </summary>
        public int VotePercentage(int totalVotes) =>
            totalVotes == 0 ? 0 : (int)Math.Round(VoteCount * 100.0 / totalVotes);
    }

    public class QuestionnaireVote
    {
        public int Id { get; set; }
        public int QuestionnaireOptionId { get; set; }
        public QuestionnaireOption? QuestionnaireOption { get; set; }
        public string UserId { get; set; } = string.Empty;
        public ApplicationUser? User { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
