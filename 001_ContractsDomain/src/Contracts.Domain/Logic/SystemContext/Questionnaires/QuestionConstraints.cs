/*
 * Holds optional minimum and maximum pairs for text length, numeric value and selection count;
 * each bound is nullable and starts unset.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires
{
    /// <summary>
    /// Validation constraints for a question.
    /// </summary>
    public class QuestionConstraints
    {
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }

        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }

        public int? MinSelections { get; set; }
        public int? MaxSelections { get; set; }
    }
}
