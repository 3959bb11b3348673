/*
 * Defines the app's light and dark colour palettes and builds Avalonia brushes from them; Current
 * selects which palette the UI reads and starts as Light.
 */
using Avalonia.Media;
namespace Sylavia;
public sealed record Brand(
    Color Teal, Color TealEnd, Color Cream, Color Card,
    Color MapSea, Color MapLand, Color NodeIpGreen,
    Color Text, Color SecondaryText, Color Separator,
    Color GradientTop, Color GradientMiddle, bool IsDark)
{
    public static readonly Brand Light = new(
        Teal: Color.Parse("#00C3D0"), TealEnd: Color.Parse("#00A3AE"),
        Cream: Color.Parse("#F8ECE2"), Card: Colors.White,
        MapSea: Color.Parse("#EDF5F2"), MapLand: Color.Parse("#D1E3E0"),
        NodeIpGreen: Color.Parse("#1F8C42"),
        Text: Color.Parse("#1C1B1F"), SecondaryText: Color.Parse("#6E6E73"),
        Separator: Color.Parse("#E3E3E6"),
        GradientTop: Color.Parse("#E3F5F2"), GradientMiddle: Color.Parse("#F5F2E8"),
        IsDark: false);

    public static readonly Brand Dark = new(
        Teal: Color.Parse("#00A3AE"), TealEnd: Color.Parse("#00808A"),
        Cream: Color.Parse("#121110"), Card: Color.Parse("#1C1C1E"),
        MapSea: Color.Parse("#1A2124"), MapLand: Color.Parse("#334547"),
        NodeIpGreen: Color.Parse("#66D180"),
        Text: Color.Parse("#F2F2F7"), SecondaryText: Color.Parse("#A1A1A6"),
        Separator: Color.Parse("#38383A"),
        GradientTop: Color.Parse("#0D2B30"), GradientMiddle: Color.Parse("#12191C"),
        IsDark: true);

    /// <summary>
    /// Callers read brushes from whichever palette is stored here when they ask, so switching it
    /// affects only brushes fetched afterwards.
    /// </summary>
    public static Brand Current { get; set; } = Light;

    /// <summary>
    /// Each brush getter builds a new SolidColorBrush on every read, so callers get independent
    /// instances.
    /// </summary>
    public IBrush TealBrush => new SolidColorBrush(Teal);
    public IBrush CardBrush => new SolidColorBrush(Card);
    public IBrush TextBrush => new SolidColorBrush(Text);
    public IBrush SecondaryBrush => new SolidColorBrush(SecondaryText);
    public IBrush SeparatorBrush => new SolidColorBrush(Separator);
    /// <summary>
    /// Static, so the error colour is the same in both palettes.
    /// </summary>
    public static IBrush ErrorBrush => new SolidColorBrush(Color.Parse("#D93025"));
    /// <summary>
    /// A vertical gradient down the full height of the target: GradientTop at the top,
    /// GradientMiddle at 45% of the height in dark mode or 40% in light, then Cream at the bottom.
    /// It is also rebuilt on every read.
    /// </summary>
    public IBrush BackgroundBrush => new LinearGradientBrush
    {
        StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
        EndPoint = new Avalonia.RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(GradientTop, 0.0),
            new GradientStop(GradientMiddle, IsDark ? 0.45 : 0.40),
            new GradientStop(Cream, 1.0),
        },
    };
}
