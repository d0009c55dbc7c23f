using Contracts.Domain.Enums;

namespace App.Local.Utilities.I18n;

/// <summary>
/// UI-specific localizer abstraction for composition-root wiring without
/// coupling App.UI to App.Local implementation details.
/// </summary>
public interface ILocalizer
{
    LanguagePreference Language { get; }

    string T(LocalStringKey key);
}
