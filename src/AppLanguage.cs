using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sylavia.Shared;

namespace Sylavia;

/// <summary>
/// A language the client can be displayed in.
/// </summary>
public sealed record AppLanguage(string Code, string DisplayName, CultureInfo Culture)
{
    public static readonly AppLanguage SimplifiedChinese =
        new("zh-Hans", "简体中文", new("zh-CN"));

    public static readonly AppLanguage TraditionalChinese =
        new("zh-Hant", "繁體中文", new("zh-TW"));

    public static readonly AppLanguage English =
        new("en", "English", new("en-US"));

    /// <summary>
    /// Simplified Chinese first, Traditional Chinese after it, English last.
    /// </summary>
    public static IReadOnlyList<AppLanguage> All { get; } =
        [SimplifiedChinese, TraditionalChinese, English];

    /// <summary>The language the client is being displayed in.</summary>
    public static AppLanguage Selected
    {
        // Stored in the shared settings; without a stored choice the system's
        // language decides.
        get => All.FirstOrDefault(l => l.Code == SharedSettings.AppLanguage) ?? FromSystem();
        // Only the code is stored, and the getter matches it against All.
        set => SharedSettings.AppLanguage = value.Code;
    }

    /// <summary>
    /// The fallback when no stored code matches one of the languages in All.
    /// </summary>
    private static AppLanguage FromSystem()
    {
        var culture = CultureInfo.CurrentUICulture;
        // Any non-Chinese UI culture, such as "de-DE", shows English.
        if (culture.TwoLetterISOLanguageName != "zh") return English;

        // Only the script and region say which Chinese this is.
        var name = culture.Name;
        // "zh-Hant-TW" and "zh-HK" give Traditional Chinese, while "zh-CN", "zh-SG" and bare "zh"
        // give Simplified Chinese.
        var traditional = name.Contains("Hant")
            || name.EndsWith("-TW") || name.EndsWith("-HK") || name.EndsWith("-MO");
        return traditional ? TraditionalChinese : SimplifiedChinese;
    }
}
