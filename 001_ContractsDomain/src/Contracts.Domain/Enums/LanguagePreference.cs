namespace Contracts.Domain.Enums;

/// <summary>
/// User interface language. Aliases share a value; default is English.
/// </summary>
public enum LanguagePreference
{
    English = 0,
    en_EN = 0,
    es = 1,
    es_ES = 1,
    zh = 2,
    zh_CN = 2
}
