using System;
using Avalonia;
using Avalonia.Styling;
using Sylavia.Shared;

namespace Sylavia;

/// <summary>
/// How the client is to be rendered, kept in the shared settings.
/// </summary>
public static class Appearance
{
    /// <summary>The form the client is rendered in.</summary>
    public static AppAppearance Selected
    {
        // A missing or unrecognised stored value means following the system.
        get => Enum.TryParse<AppAppearance>(SharedSettings.Appearance, out var value)
            ? value
            : AppAppearance.System;
        // Stored as the member name, for example "Dark", which the getter parses back.
        set => SharedSettings.Appearance = value.ToString();
    }

    /// <summary>The name the form goes under in a menu.</summary>
    public static string Title(AppAppearance appearance) => appearance switch
    {
        AppAppearance.Light => L.Get("appearance_light"),
        AppAppearance.Dark => L.Get("appearance_dark"),
        _ => L.Get("appearance_system"),
    };
}
