/*
 * Answer kinds of a questionnaire question; ShortText is the only one.
 */
namespace Contracts.Domain.Enums
{
    public enum QuestionnaireQuestionType
    {
        ShortText
    }
}
