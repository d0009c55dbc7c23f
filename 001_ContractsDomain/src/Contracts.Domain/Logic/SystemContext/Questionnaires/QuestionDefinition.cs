using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext.Questionnaires
{
    /// <summary>
    /// Definition of a single questionnaire question.
    /// </summary>
    public class QuestionDefinition
    {
        public string Key { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public string? HelpText { get; set; }

        public QuestionnaireQuestionType Type { get; set; } = QuestionnaireQuestionType.ShortText;

        public bool IsRequired { get; set; } = false;

        /// <summary>
        /// Answer options for single/multi select questions.
        /// </summary>
        public List<AnswerOption> Options { get; set; } = new();

        /// <summary>
        /// Validation constraints for text/number/multi-select questions.
        /// </summary>
        public QuestionConstraints Constraints { get; set; } = new();
    }
}
