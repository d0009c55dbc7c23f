namespace Contracts.Domain.Logic.SystemContext.Questionnaires
{
    /// <summary>
    /// A single stored answer to a questionnaire question.
    /// </summary>
    public class QuestionAnswer
    {
        public string QuestionKey { get; set; } = string.Empty;

        /// <summary>
        /// For single/multi-select questions.
        /// </summary>
        public List<string>? SelectedOptionKeys { get; set; }

        /// <summary>
        /// For text questions.
        /// </summary>
        public string? Text { get; set; }

        /// <summary>
        /// For number questions.
        /// </summary>
        public double? Number { get; set; }

        /// <summary>
        /// For single true/false or yes/no questions.
        /// </summary>
        public bool? Boolean { get; set; }
    }
}
