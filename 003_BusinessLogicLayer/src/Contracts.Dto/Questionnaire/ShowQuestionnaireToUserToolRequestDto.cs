using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SystemContext.Questionnaires;

namespace Contracts.Dto
{
    /// <summary>
    /// Request DTO for the Show Questionnaire To User tool.
    /// Contains the questionnaire definition and display options.
    /// </summary>
    public class ShowQuestionnaireToUserToolRequestDto
    {
        /// <summary>
        /// Optional message to display above the questionnaire
        /// </summary>
        public string? IntroMessage { get; set; }

        /// <summary>
        /// The questionnaire definition to present to the user
        /// </summary>
        public QuestionnaireDefinitionDto Questionnaire { get; set; } = new();
    }

    /// <summary>
    /// DTO version of QuestionnaireDefinition
    /// </summary>
    public class QuestionnaireDefinitionDto
    {
        public List<QuestionDefinitionDto> Questions { get; set; } = new();

        /// <summary>
        /// Converts from domain logic type to DTO
        /// </summary>
        public static QuestionnaireDefinitionDto FromLogic(QuestionnaireDefinition q)
        {
            // q itself must not be null. Only its Questions list may be null, and a null list maps
            // to an empty one.
            return new QuestionnaireDefinitionDto
            {
                Questions = (q.Questions ?? new()).Select(QuestionDefinitionDto.FromLogic).ToList()
            };
        }

        /// <summary>
        /// Converts from DTO to domain logic type
        /// </summary>
        public QuestionnaireDefinition ToLogic()
        {
            // A null Questions list, set by a caller or a deserializer, converts as empty. Each
            // item must be non-null because its own ToLogic is called on it.
            return new QuestionnaireDefinition
            {
                Questions = (Questions ?? new()).Select(q => q.ToLogic()).ToList()
            };
        }
    }

    /// <summary>
    /// DTO version of QuestionDefinition
    /// </summary>
    public class QuestionDefinitionDto
    {
        public string Key { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public string? HelpText { get; set; }
        public QuestionnaireQuestionType Type { get; set; }
        public bool IsRequired { get; set; }
        public List<AnswerOptionDto> Options { get; set; } = new();
        public QuestionConstraintsDto Constraints { get; set; } = new();

        /// <summary>
        /// Converts from domain logic type to DTO
        /// </summary>
        public static QuestionDefinitionDto FromLogic(QuestionDefinition q)
        {
            // Options falls back to empty when null. Constraints is passed on directly, so
            // q.Constraints must be non-null for QuestionConstraintsDto.FromLogic to read it.
            return new QuestionDefinitionDto
            {
                Key = q.Key,
                Prompt = q.Prompt,
                HelpText = q.HelpText,
                Type = q.Type,
                IsRequired = q.IsRequired,
                Options = (q.Options ?? new()).Select(AnswerOptionDto.FromLogic).ToList(),
                Constraints = QuestionConstraintsDto.FromLogic(q.Constraints)
            };
        }

        /// <summary>
        /// Converts from DTO to domain logic type
        /// </summary>
        public QuestionDefinition ToLogic()
        {
            // Options and Constraints fall back to fresh empty instances when null, so a partly
            // filled DTO still converts.
            return new QuestionDefinition
            {
                Key = Key,
                Prompt = Prompt,
                HelpText = HelpText,
                Type = Type,
                IsRequired = IsRequired,
                Options = (Options ?? new()).Select(o => o.ToLogic()).ToList(),
                Constraints = (Constraints ?? new()).ToLogic()
            };
        }
    }

    /// <summary>
    /// DTO version of AnswerOption
    /// </summary>
    public class AnswerOptionDto
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsOther { get; set; }

        /// <summary>
        /// Converts from domain logic type to DTO
        /// </summary>
        public static AnswerOptionDto FromLogic(AnswerOption o)
        {
            // This is a plain field copy in both directions. A new field has to be added to both
            // FromLogic and ToLogic, or it is lost on a round trip.
            return new AnswerOptionDto
            {
                Key = o.Key,
                Label = o.Label,
                Description = o.Description,
                IsOther = o.IsOther
            };
        }

        /// <summary>
        /// Converts from DTO to domain logic type
        /// </summary>
        public AnswerOption ToLogic()
        {
            return new AnswerOption
            {
                Key = Key,
                Label = Label,
                Description = Description,
                IsOther = IsOther
            };
        }
    }

    /// <summary>
    /// DTO version of QuestionConstraints
    /// </summary>
    public class QuestionConstraintsDto
    {
        /// <summary>
        /// Length and selection limits are whole numbers, while value limits are doubles. Null
        /// limits pass through both conversions as null and are never replaced with a default.
        /// </summary>
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public int? MinSelections { get; set; }
        public int? MaxSelections { get; set; }

        /// <summary>
        /// Converts from domain logic type to DTO
        /// </summary>
        public static QuestionConstraintsDto FromLogic(QuestionConstraints c)
        {
            // c is read directly, so a null constraints object throws here instead of mapping to
            // empty.
            return new QuestionConstraintsDto
            {
                MinLength = c.MinLength,
                MaxLength = c.MaxLength,
                MinValue = c.MinValue,
                MaxValue = c.MaxValue,
                MinSelections = c.MinSelections,
                MaxSelections = c.MaxSelections
            };
        }

        /// <summary>
        /// Converts from DTO to domain logic type
        /// </summary>
        public QuestionConstraints ToLogic()
        {
            return new QuestionConstraints
            {
                MinLength = MinLength,
                MaxLength = MaxLength,
                MinValue = MinValue,
                MaxValue = MaxValue,
                MinSelections = MinSelections,
                MaxSelections = MaxSelections
            };
        }
    }

    /// <summary>
    /// DTO version of QuestionnaireResponse
    /// </summary>
    public class QuestionnaireResponseDto
    {
        /// <summary>
        /// Defaults to the construction time. FromLogic overwrites it with the domain value and
        /// ToLogic copies it back, so a round trip keeps the original time.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime? SubmittedAtUtc { get; set; }
        public List<QuestionAnswerDto> Answers { get; set; } = new();

        /// <summary>
        /// Converts from domain logic type to DTO
        /// </summary>
        public static QuestionnaireResponseDto FromLogic(QuestionnaireResponse r)
        {
            // A null Answers list on the domain object maps to an empty list.
            return new QuestionnaireResponseDto
            {
                CreatedAtUtc = r.CreatedAtUtc,
                SubmittedAtUtc = r.SubmittedAtUtc,
                Answers = (r.Answers ?? new()).Select(QuestionAnswerDto.FromLogic).ToList()
            };
        }

        /// <summary>
        /// Converts from DTO to domain logic type
        /// </summary>
        public QuestionnaireResponse ToLogic()
        {
            return new QuestionnaireResponse
            {
                CreatedAtUtc = CreatedAtUtc,
                SubmittedAtUtc = SubmittedAtUtc,
                Answers = (Answers ?? new()).Select(a => a.ToLogic()).ToList()
            };
        }
    }

    /// <summary>
    /// DTO version of QuestionAnswer
    /// </summary>
    public class QuestionAnswerDto
    {
        public string QuestionKey { get; set; } = string.Empty;
        public List<string>? SelectedOptionKeys { get; set; }
        public string? Text { get; set; }
        public double? Number { get; set; }
        public bool? Boolean { get; set; }

        /// <summary>
        /// Converts from domain logic type to DTO
        /// </summary>
        public static QuestionAnswerDto FromLogic(QuestionAnswer a)
        {
            return new QuestionAnswerDto
            {
                QuestionKey = a.QuestionKey,
                SelectedOptionKeys = a.SelectedOptionKeys?.ToList(),
                Text = a.Text,
                Number = a.Number,
                Boolean = a.Boolean
            };
        }

        /// <summary>
        /// Converts from DTO to domain logic type
        /// </summary>
        public QuestionAnswer ToLogic()
        {
            return new QuestionAnswer
            {
                QuestionKey = QuestionKey,
                SelectedOptionKeys = SelectedOptionKeys?.ToList(),
                Text = Text,
                Number = Number,
                Boolean = Boolean
            };
        }
    }
}
