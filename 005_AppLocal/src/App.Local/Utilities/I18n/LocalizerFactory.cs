/*
 * Builds a localizer from the user's language preference, read once when it is created. The
 * localizer then serves every string in that language through LocalStrings.
 */
using Contracts.Domain.Enums;

namespace App.Local.Utilities.I18n;

/// <summary>
/// Creates localizers for the current user's language (English when none is set).
/// </summary>
public class LocalizerFactory
{
    private readonly LocalUserContextService _userContextService;

    public LocalizerFactory(LocalUserContextService userContextService)
    {
        _userContextService = userContextService;
    }

    /// <summary>
    /// With no preference set, GetValueOrDefault passes the enum's default value.
    /// </summary>
    public ILocalizer Create() => new Localizer(_userContextService.LanguagePreference.GetValueOrDefault());

    public Task<ILocalizer> CreateAsync() => Task.FromResult(Create());
}

public class Localizer : ILocalizer
{
    public Localizer(LanguagePreference language)
    {
        Language = language;
    }

    public LanguagePreference Language { get; }

    /// <summary>
    /// The language is fixed at construction, so a later change to the user's preference does not
    /// affect an existing localizer.
    /// </summary>
    public string T(LocalStringKey key) => LocalStrings.Get(key, Language);
}
