namespace Contracts.Domain.Logic.SystemContext.Questionnaires
{
    /// <summary>
    /// Draft definition for a pre-planning questionnaire.
    /// This captures the questionnaire structure and validation rules.
    /// </summary>
    public class QuestionnaireDefinition
    {
        public List<QuestionDefinition> Questions { get; set; } = new();
    }
}
