using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Sylavia;

public static class L
{
    // Every language in one table, read from the embedded strings file.
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = Load();

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        // Embedded, so there is nothing left in the publish folder to delete.
        using var stream = typeof(L).Assembly
            .GetManifestResourceStream("Sylavia.Resources.Strings.json")!;
        var document = JsonDocument.Parse(stream);

        var tables = new Dictionary<string, Dictionary<string, string>>();
        foreach (var language in document.RootElement.EnumerateObject())
        {
            // Top-level values that aren't objects never become a language.
            if (language.Value.ValueKind != JsonValueKind.Object) continue;
            // Each text must be a JSON string or null, and null is kept as an empty string. A
            // repeated language name replaces the earlier table.
            tables[language.Name] = language.Value.EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        return tables;
    }

    /// <summary>
    /// Resolved for <see cref="AppLanguage.Selected"/>. A key missing from
    /// that language falls back to English, and from there to the key itself.
    /// </summary>
    public static string Get(string key) =>
        Tables.GetValueOrDefault(AppLanguage.Selected.Code)?.GetValueOrDefault(key)
            ?? Tables["en"].GetValueOrDefault(key)
            ?? key;

    /// <summary>For strings with placeholders filled in at runtime.</summary>
    public static string Format(string key, params object[] args)
        => string.Format(Get(key), args);
}
