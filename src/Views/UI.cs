/*
 * Builds Avalonia controls in code for the app's screens: text, icons, buttons, input fields,
 * grouped rows and a page shell. Each call returns a new control with the caller's callbacks
 * attached. Colours come from B, which reads Brand.Current on every call, so a control gets the
 * brand brushes in force when it is built. Page puts a header above a scrolling column capped at
 * ContentMaxWidth, and Section and Group wrap rows built by Row into a rounded card. Also lets a
 * builder adjust a new control inside an expression and pass it on.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Sylavia.Views;

public static class UI
{
    /// <summary>
    /// Width cap for the content column. The header wrapper allows ContentMaxWidth + 32 to cover
    /// its 16-unit side margins, so header and content edges line up.
    /// </summary>
    public const double ContentMaxWidth = 560;

    /// <summary>
    /// Evaluated on each access, not cached, so every builder call reads whatever Brand.Current is
    /// at that moment.
    /// </summary>
    private static Brand B => Brand.Current;
    /// <summary>
    /// Lazy, so the asset is opened and decoded once, on the first Logo call, and that single
    /// Bitmap backs every logo brush after that.
    /// </summary>
    private static readonly Lazy<Bitmap> LogoBitmap = new(() =>
        new Bitmap(AssetLoader.Open(new Uri("avares://Sylavia/Assets/Logo.png"))));

    /// <summary>
    /// With wrap false the text stays on one line and overflow ends in an ellipsis; with wrap true
    /// it wraps and is never trimmed. A null color falls back to the brand text brush.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, FontWeight weight = FontWeight.Normal,
        IBrush? color = null, bool wrap = true)
        => new()
        {
            Text = text, FontSize = size, FontWeight = weight,
            Foreground = color ?? B.TextBrush,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
        };

    public static TextBlock Secondary(string text, double size = 13)
        => Text(text, size, color: B.SecondaryBrush);

    /// <summary>
    /// UniformToFill covers the whole square and crops any overflow, so a non-square image keeps
    /// its aspect ratio.
    /// </summary>
    public static Border Logo(double size, double cornerRadius)
        => new()
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(cornerRadius),
            Background = new ImageBrush(LogoBitmap.Value) { Stretch = Stretch.UniformToFill }
        };

    /// <summary>
    /// Geometry.Parse throws on malformed path data. The icon is drawn in Foreground, which is teal
    /// unless a color is passed.
    /// </summary>
    public static PathIcon Icon(string data, double size = 20, IBrush? color = null)
        => new() { Data = Geometry.Parse(data), Width = size, Height = size, Foreground = color ?? B.TealBrush };

    // Page shell: header + scrolling content column with max width.

    public static Control Page(string title, Action? onBack, Control? trailing, params Control[] content)
    {
        // MinHeight keeps the header the same height with or without a back button.
        var header = new DockPanel { Margin = new Thickness(16, 16, 16, 8), MinHeight = 44 };

        if (onBack != null)
        {
            var back = new Button
            {
                Content = Icon("M20,11V13H8L13.5,18.5L12.08,19.92L4.16,12L12.08,4.08L13.5,5.5L8,11H20Z", 18, B.TextBrush),
                Background = Brushes.Transparent, Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(back, L.Get("close"));
            back.Click += (_, _) => onBack();
            DockPanel.SetDock(back, Dock.Left);
            header.Children.Add(back);
        }
        // Docked children are added before the title because DockPanel gives its last child the
        // remaining space. The title therefore fills the gap between the back button and the
        // trailing control.
        if (trailing != null)
        {
            DockPanel.SetDock(trailing, Dock.Right);
            trailing.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(trailing);
        }
        // Pages without a back button are treated as top level and get a 28-point title; pages
        // with one get 22.
        header.Children.Add(Text(title, onBack == null ? 28 : 22, FontWeight.Bold, wrap: false).Also(t => t.VerticalAlignment = VerticalAlignment.Center));

        var stack = new StackPanel
        {
            Spacing = 24, Margin = new Thickness(16, 8, 16, 32), MaxWidth = ContentMaxWidth
        };
        foreach (var c in content) stack.Children.Add(c);

        // Wraps the header so its width is capped like the content column below it.
        var centered = new Border
        {
            Child = header, MaxWidth = ContentMaxWidth + 32, HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var page = new DockPanel();
        // Docked to the top so the ScrollViewer, added last, takes all remaining height.
        DockPanel.SetDock(centered, Dock.Top);
        page.Children.Add(centered);
        // Horizontal scrolling is disabled so the stack is measured at a finite width and wrapping
        // text wraps instead of growing sideways.
        page.Children.Add(new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        return page;
    }

    public static Control Section(string? header, string? footer, IBrush? footerColor, params Control[] rows)
    {
        var panel = new StackPanel { Spacing = 6 };
        // The header label is upper-cased with invariant culture, so the result does not depend on
        // the current locale.
        if (header != null)
            panel.Children.Add(Secondary(header.ToUpperInvariant(), 12).Also(t => t.Margin = new Thickness(16, 0)));

        var group = new StackPanel();
        // Dividers go only between rows: 3 rows give row, divider, row, divider, row. An empty
        // rows array leaves an empty card.
        for (var i = 0; i < rows.Length; i++)
        {
            if (i > 0) group.Children.Add(Divider());
            group.Children.Add(rows[i]);
        }
        // ClipToBounds keeps the children's backgrounds inside the card's rounded corners.
        panel.Children.Add(new Border
        {
            Background = B.CardBrush, CornerRadius = new CornerRadius(10),
            Child = group, ClipToBounds = true
        });

        if (footer != null)
            panel.Children.Add(Secondary(footer, 13).Also(t =>
            {
                // footerColor changes only the footer; a null value keeps the secondary brush.
                if (footerColor != null) t.Foreground = footerColor;
                t.Margin = new Thickness(16, 0);
            }));

        return panel;
    }

    /// <summary>
    /// A card with no header and no footer.
    /// </summary>
    public static Control Group(params Control[] rows) => Section(null, null, null, rows);

    public static Control Row(string title, string? value = null, string? icon = null,
        bool destructive = false, bool chevron = false, bool centered = false, bool enabled = true,
        Action? onClick = null, Control? trailing = null)
    {
        // The columns are icon, title (takes the remaining width), value, trailing and chevron.
        // Any part that is left out leaves its Auto column at zero width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            MinHeight = 24
        };
        if (icon != null)
            grid.Children.Add(Icon(icon).Also(i => i.Margin = new Thickness(0, 0, 14, 0)));

        // Disabled takes precedence: a disabled destructive row is drawn in the secondary brush,
        // not the error brush.
        var color = !enabled ? B.SecondaryBrush : destructive ? Brand.ErrorBrush : B.TextBrush;
        var titleText = Text(title, 15, color: color, wrap: false);
        titleText.VerticalAlignment = VerticalAlignment.Center;
        if (centered) titleText.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(titleText, 1);
        grid.Children.Add(titleText);

        if (value != null)
        {
            var v = Text(value, 14, color: B.SecondaryBrush, wrap: false);
            v.Margin = new Thickness(12, 0, 0, 0);
            v.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(v, 2);
            grid.Children.Add(v);
        }
        if (trailing != null)
        {
            Grid.SetColumn(trailing, 3);
            grid.Children.Add(trailing);
        }
        if (chevron)
        {
            var c = Icon("M8.59,16.58L13.17,12L8.59,7.41L10,6L16,12L10,18L8.59,16.58Z", 16, B.SecondaryBrush);
            c.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(c, 4);
            grid.Children.Add(c);
        }

        // Without onClick the row is a plain Border with the same padding. Here enabled only
        // changes the title colour.
        if (onClick == null)
            return new Border { Padding = new Thickness(16, 12), Child = grid };

        // The button and its content both stretch, so the whole row width is clickable and the
        // grid columns still lay out across it.
        var button = new Button
        {
            Content = grid, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            Padding = new Thickness(16, 12), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsEnabled = enabled, Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The 16-unit left inset lines the divider up with the rows' left padding.
    /// </summary>
    public static Control Divider() => new Border { Height = 1, Background = B.SeparatorBrush, Margin = new Thickness(16, 0, 0, 0) };

    public static Button PrimaryButton(string text, Action onClick)
    {
        // The "accent" class supplies the filled background, with white text drawn on top of it.
        var b = new Button
        {
            Content = Text(text, 15, FontWeight.SemiBold, Brushes.White, wrap: false).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center),
            Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Height = 44, CornerRadius = new CornerRadius(12),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button LinkButton(string text, Action onClick, IBrush? color = null)
    {
        var b = new Button
        {
            Content = Text(text, 14, color: color ?? B.TealBrush, wrap: false),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Replaces the disabled background resource for this button alone, so a disabled link
        // stays transparent.
        b.Resources["ButtonBackgroundDisabled"] = Brushes.Transparent;
        b.Click += (_, _) => onClick();
        return b;
    }

    public static TextBox Field(string watermark, bool password = false, string text = "", Action? onEnter = null)
    {
        // When password is false, PasswordChar is '\0', which turns masking off.
        var box = new TextBox
        {
            Watermark = watermark, Text = text,
            PasswordChar = password ? '•' : default,
            RevealPassword = false,
            Height = 40, VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(8)
        };
        // Only the Enter key triggers onEnter; the event is not marked handled.
        if (onEnter != null) box.KeyDown += (_, e) => { if (e.Key == Key.Enter) onEnter(); };
        return box;
    }

    /// <summary>
    /// The selected look is fixed when the control is built. A click only calls onSelect, and the
    /// control does not restyle itself, so the caller must rebuild it to show a new selection.
    /// </summary>
    public static Control Segmented<T>(IReadOnlyList<T> options, T selected,
        Func<T, string> label, Action<T> onSelect)
    {
        // One equal-width column per option, all in a single row.
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Rows = 1, Columns = options.Count };
        foreach (var option in options)
        {
            // The default comparer copes with null values and with value types, using T's own
            // equality.
            var isSelected = EqualityComparer<T>.Default.Equals(option, selected);
            var button = new Button
            {
                Content = Text(label(option), 14,
                    isSelected ? FontWeight.SemiBold : FontWeight.Normal,
                    isSelected ? Brushes.White : B.TextBrush, wrap: false)
                    .Also(t => t.HorizontalAlignment = HorizontalAlignment.Center),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = isSelected ? B.TealBrush : Brushes.Transparent,
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 8), Margin = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            if (isSelected) button.Classes.Add("accent");
            // foreach declares a new option on each pass, so every handler reports its own option.
            button.Click += (_, _) => onSelect(option);
            grid.Children.Add(button);
        }
        return new Border { Child = grid, Background = B.CardBrush, CornerRadius = new CornerRadius(10), Padding = new Thickness(4) };
    }

    public static TextBlock ErrorText(string text)
        => Text(text, 13, color: Brand.ErrorBrush);

    /// <summary>
    /// Runs the action on the value and returns the same instance. This lets a control be
    /// configured inside an initializer or argument list.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}
