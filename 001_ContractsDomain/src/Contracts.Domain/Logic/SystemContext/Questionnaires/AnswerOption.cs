namespace Contracts.Domain.Logic.SystemContext.Questionnaires
{
    /// <summary>
    /// A selectable answer option for a question.
    /// </summary>
    public class AnswerOption
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string? Description { get; set; }

        /// <summary>
        /// If true, selecting this option may require a free-text follow-up.
        /// </summary>
        public bool IsOther { get; set; } = false;
    }
}
