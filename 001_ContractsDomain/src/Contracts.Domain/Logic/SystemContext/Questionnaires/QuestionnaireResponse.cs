namespace Contracts.Domain.Logic.SystemContext.Questionnaires
{
    /// <summary>
    /// Stored response for a questionnaire answered from the frontend.
    /// </summary>
    public class QuestionnaireResponse
    {
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime? SubmittedAtUtc { get; set; }

        public List<QuestionAnswer> Answers { get; set; } = new();
    }
}
