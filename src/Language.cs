namespace Mosaik.Core;

/// <summary>
/// The language of a model's data; Any is for data that holds no particular language.
/// </summary>
public enum Language
{
    Any,
    English,
    German,
    French,
    Spanish,
    Italian,
    Portuguese
}

public static class Languages
{
    /// <summary>
    /// The ISO 639-1 code of a language, or "any" for Any. StorageTarget puts it into the path, so
    /// each code must stay as it is for stored models to be found again.
    /// </summary>
    public static string EnumToCode(Language language) => language switch
    {
        Language.Any => "any",
        Language.English => "en",
        Language.German => "de",
        Language.French => "fr",
        Language.Spanish => "es",
        Language.Italian => "it",
        Language.Portuguese => "pt",
        _ => throw new ArgumentOutOfRangeException(nameof(language), language, null)
    };
}
