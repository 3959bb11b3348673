namespace Sylavia;

/// <summary>The forms the client can be rendered in, in the order Settings shows them.</summary>
public enum AppAppearance
{
    System,
    Light,
    Dark,
}
