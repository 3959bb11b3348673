/*
 * Draws a dimmed, clipped world map centred on one place, with a pin dot about a quarter of the
 * way across and a callout card beside it showing a title, an IP label and the IP. A node reaches
 * the card through NodePlace, which looks up fixed coordinates by region, and the user's own
 * connection through ShowUserLocation, which queries an IP geolocation service over HTTP. Both
 * paths end in Show, which stores the place, hands it to the inner MapCanvas for redrawing and
 * reruns Layout so the callout follows the dot. A generation counter lets only the latest location
 * request update the card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Sylavia.Views;

/// <summary>A place the card pins.</summary>
public sealed record MapPlace(string? Title, string IpLabel, string Ip, double? Latitude, double? Longitude, bool IsNode);

/// <summary>
/// The dimmed world map with a pin and a callout. ShowUserLocation locates the user's own
/// connection from an IP geolocation service; a node passed in shows where that node is.
/// </summary>
public sealed class NodeMapCard : UserControl
{
    /// <summary>
    /// Maps a node's Region, matched exactly and case-sensitively by the default string comparer,
    /// to a localization key for the place name plus latitude and longitude in degrees, positive
    /// north and east.
    /// </summary>
    private static readonly Dictionary<string, (string PlaceKey, double Latitude, double Longitude)> NodePlaces = new()
    {
        ["Hong Kong"]   = ("place_hong_kong",   22.32, 114.17),
        ["Tokyo"]       = ("place_tokyo",       35.68, 139.69),
        ["Osaka"]       = ("place_osaka",        34.69, 135.50),
        ["Seoul"]       = ("place_seoul",        37.57, 126.98),
        ["Singapore"]   = ("place_singapore",     1.35, 103.82),
        ["Taipei"]      = ("place_taipei",       25.03, 121.57),
        ["Los Angeles"] = ("place_los_angeles",  34.05, -118.24),
    };

    public static MapPlace NodePlace(Shared.NodeConfig node)
    {
        // Typed as a nullable tuple so a null or unknown region yields null rather than a default
        // tuple of zeros, which would pin the node at latitude 0, longitude 0.
        var match = node.Region is not null && NodePlaces.TryGetValue(node.Region, out var p) ? p : ((string PlaceKey, double Latitude, double Longitude)?)null;
        // A known region shows its localized place name; otherwise the node's DisplayName, falling
        // back to Name.
        string title = match is { } v ? L.Get(v.PlaceKey) : (node.DisplayName ?? node.Name);
        // For an unknown region both coordinates stay null, so the card centres the callout, draws
        // no dot and frames the map on the fallback point.
        return new MapPlace(title, L.Get("server_ip"), node.Server, match?.Latitude, match?.Longitude, true);
    }

    private readonly MapCanvas canvas = new();
    private readonly Border callout = new();
    private readonly TextBlock placeholder;
    private readonly Border placeholderPill;
    private MapPlace? place;
    /// <summary>
    /// Incremented by every ShowUserLocation call; a fetch whose captured value no longer matches
    /// has been overtaken by a later call and drops its result.
    /// </summary>
    private int locateGeneration;

    public NodeMapCard()
    {
        // The hint lives in a pill that is visible only while no place is set; Show rewrites its
        // text each time.
        placeholder = UI.Secondary("", 13);
        var palette = Brand.Current;
        placeholderPill = new Border
        {
            Background = new SolidColorBrush(palette.Card, 0.85), CornerRadius = new CornerRadius(50),
            Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = placeholder
        };

        callout.Background = palette.CardBrush;
        callout.CornerRadius = new CornerRadius(10);
        callout.Padding = new Thickness(12, 8);
        callout.BoxShadow = BoxShadows.Parse("0 3 6 0 #33000000");
        callout.VerticalAlignment = VerticalAlignment.Top;
        callout.HorizontalAlignment = HorizontalAlignment.Left;

        // Children draw in insertion order, so the callout and the hint pill sit on top of the map
        // canvas.
        var stack = new Panel();
        stack.Children.Add(canvas);
        stack.Children.Add(callout);
        stack.Children.Add(placeholderPill);
        Content = new Border
        {
            CornerRadius = new CornerRadius(20),
            ClipToBounds = true,
            Background = new SolidColorBrush(palette.MapSea),
            Child = stack
        };
        // The callout's left margin is a fraction of the control width, so it has to be recomputed
        // on every resize.
        SizeChanged += (_, _) => Layout();
        // Starts empty: hint pill with the localized 'locating' text and the callout hidden.
        Show(null);
    }

    /// <summary>Null clears it back to the hint.</summary>
    public void Show(MapPlace? newPlace, string? placeholderText = null)
    {
        // Setting the canvas's Place does not trigger a redraw by itself, hence the explicit
        // InvalidateVisual.
        place = newPlace;
        canvas.Place = newPlace;
        canvas.InvalidateVisual();
        // A null hint falls back to 'locating', so Show(null) reads as loading rather than as
        // failure.
        placeholder.Text = placeholderText ?? L.Get("locating");
        placeholderPill.IsVisible = newPlace is null;
        callout.IsVisible = newPlace is not null;

        // The callout content is rebuilt from scratch each time; a null or empty Title drops the
        // heading line, and a node's IP is drawn in the node green while the user's own IP uses
        // the normal text brush.
        if (newPlace is not null)
        {
            var palette = Brand.Current;
            var detail = new StackPanel { Spacing = 2 };
            if (!string.IsNullOrEmpty(newPlace.Title))
                detail.Children.Add(UI.Text(newPlace.Title, 13, FontWeight.SemiBold));
            detail.Children.Add(UI.Secondary(newPlace.IpLabel, 11));
            detail.Children.Add(UI.Text(newPlace.Ip, 13, FontWeight.SemiBold,
                newPlace.IsNode ? new SolidColorBrush(palette.NodeIpGreen) : palette.TextBrush));
            callout.Child = detail;
        }
        Layout();
    }

    /// <summary>Fetches the user's own IP and location and shows it.</summary>
    public async void ShowUserLocation()
    {
        // The incremented value is captured before awaiting so any later call invalidates this
        // one.
        int generation = ++locateGeneration;
        // Only an empty card or a node view is reset to the loading hint; a user location already
        // shown stays visible while it refreshes.
        if (place is null || place.IsNode)
            Show(null, null);

        var found = await FetchUserLocation();
        // Checked after the await: if another ShowUserLocation started meanwhile, this result is
        // stale and is discarded.
        if (generation != locateGeneration)
            return;

        // On failure a user location already on screen is kept; only an empty card or a node view
        // switches to the error hint.
        if (found is not null)
            Show(found);
        else if (place is null || place.IsNode)
            Show(null, L.Get("cant_get_location"));
    }

    /// <summary>A bare client, since HttpClient without a handler goes through the proxy setting.</summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Returns null for the listed network, timeout and parsing failures instead of throwing, which
    /// ShowUserLocation turns into the error hint.
    /// </summary>
    private static async Task<MapPlace?> FetchUserLocation()
    {
        try
        {
            var json = JsonNode.Parse(await Http.GetStringAsync("https://ipinfo.io/json"))!;
            // The location arrives as one 'lat,lon' string, e.g. '22.3,114.2' splits into '22.3'
            // and '114.2'; a missing field ends in the NullReferenceException caught below.
            var loc = json["loc"]!.GetValue<string>().Split(',');

            string? country = null;
            // Only a two-letter value is treated as a country code; anything else leaves country
            // null.
            if (json["country"]?.GetValue<string>() is { Length: 2 } code)
            {
                try
                {
                    // English gets RegionInfo's English name; other languages use DisplayName,
                    // which follows the framework's current UI culture.
                    country = AppLanguage.Selected.Code == "en" ? new RegionInfo(code).EnglishName : new RegionInfo(code).DisplayName;
                }
                catch (ArgumentException)
                {
                    // An ISO code the framework doesn't know, shown as the code itself.
                    country = code;
                }
            }
            // City and country are joined with the localized separator, skipping null or empty
            // parts; e.g. 'Osaka' and 'Japan' become 'Osaka', separator, 'Japan', and when both
            // are missing the title becomes null so Show omits the heading.
            var parts = new[] { json["city"]?.GetValue<string>(), country };
            string title = string.Join(L.Get("list_separator"), parts.Where(s => !string.IsNullOrEmpty(s)));

            // Invariant culture keeps the decimal point parsing correctly whatever the user's
            // locale is.
            return new MapPlace(title.Length > 0 ? title : null, L.Get("your_ip"), json["ip"]!.GetValue<string>(),
                double.Parse(loc[0], CultureInfo.InvariantCulture), double.Parse(loc[1], CultureInfo.InvariantCulture), false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                      or NullReferenceException or FormatException or IndexOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The callout sits right of the dot once there's a location to show, centred otherwise.</summary>
    private void Layout()
    {
        // Requires both coordinates, the same condition Render uses to draw the dot.
        if (place?.Latitude is not null && place.Longitude is not null)
        {
            callout.HorizontalAlignment = HorizontalAlignment.Left;
            // Places the callout's left edge 19 pixels right of the dot; e.g. a 400-wide card
            // gives 400 × 0.26 + 19 = 123.
            callout.Margin = new Thickness(Bounds.Width * MapCanvas.AnchorX + 19, 0, 10, 0);
        }
        else
        {
            callout.HorizontalAlignment = HorizontalAlignment.Center;
            callout.Margin = new Thickness(10, 0);
        }
    }

    /// <summary>Dot anchored about a quarter of the way across, w/ equirectangular projection around it.</summary>
    private sealed class MapCanvas : Control
    {
        /// <summary>Dot's placed about a quarter of the way across.</summary>
        public const double AnchorX = 0.26;

        /// <summary>
        /// Read on each Render; whoever sets it must invalidate the control afterwards.
        /// </summary>
        public MapPlace? Place { get; set; }

        /// <summary>Bundled continent outline — empty map on any failure rather than a broken window.</summary>
        private static readonly List<(float[] Xs, float[] Ys, float Min, float Max)> Land = LoadLand();

        /// <summary>
        /// Centre used when there is no place or it lacks coordinates, so the map still shows land
        /// behind the hint.
        /// </summary>
        private const double FallbackLon = 118;
        private const double FallbackLat = 28;
        
        /// <summary>Latitude range visible from top to bottom; the longitude scale follows.</summary>
        private const double LatSpan = 50;

        /// <summary>
        /// Each resource ring is a flat list of alternating longitude and latitude integers in
        /// tenths of a degree, e.g. 1200, 300 becomes the point (120.0, 30.0); rings with fewer
        /// than six values, under three points, are dropped, and each keeps its minimum and maximum
        /// longitude for culling.
        /// </summary>
        private static List<(float[] Xs, float[] Ys, float Min, float Max)> LoadLand()
        {
            try
            {
                using var stream = typeof(MapCanvas).Assembly.GetManifestResourceStream("Sylavia.Resources.land_outline.json");
                // A null deserialization result becomes an empty list, so the map simply draws no
                // land.
                var rings = JsonSerializer.Deserialize<List<List<int>>>(stream!) ?? [];
                return rings.Where(r => r.Count >= 6).Select(r =>
                {
                    var xs = Enumerable.Range(0, r.Count / 2).Select(i => r[i * 2] / 10f).ToArray();
                    var ys = Enumerable.Range(0, r.Count / 2).Select(i => r[i * 2 + 1] / 10f).ToArray();
                    return (xs, ys, xs.Min(), xs.Max());
                }).ToList();
            }
            catch (Exception ex) when (ex is JsonException or IOException or NullReferenceException)
            {
                return [];
            }
        }

        public override void Render(DrawingContext context)
        {
            var palette = Brand.Current;
            var bounds = Bounds.Size;
            // Nothing is drawn until layout has given the control a size.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            double lon0 = Place?.Longitude ?? FallbackLon, lat0 = Place?.Latitude ?? FallbackLat;
            // Fits LatSpan degrees into the height; e.g. a 200-high card gives 4 pixels per degree
            // of latitude.
            double scale = bounds.Height / LatSpan;
            // Longitude is compressed by the cosine of the centre latitude, clamped to at least
            // 0.2 so it stays usable near the poles; at latitude 60 the x scale is half the y
            // scale.
            double xScale = scale * Math.Max(Math.Cos(lat0 * Math.PI / 180), 0.2);
            double anchorX = bounds.Width * AnchorX, centerY = bounds.Height / 2;
            // West and east are the longitudes at the left and right edges, used to skip rings
            // wholly out of view.
            double west = lon0 - anchorX / xScale, east = lon0 + (bounds.Width - anchorX) / xScale;

            var figure = new StreamGeometry();
            using (var ctx = figure.Open())
            {
                // Each ring is also tried shifted by a full turn either way, so land across the
                // ±180 line still appears when the view straddles it.
                foreach (double shift in new double[] { -360, 0, 360 })
                    foreach (var (xs, ys, min, max) in Land)
                    {
                        if (max + shift < west || min + shift > east)
                            continue;
                        for (int i = 0; i < xs.Length; i++)
                        {
                            // x grows with longitude from the anchor; y is flipped because
                            // latitude grows northward while screen y grows downward.
                            var point = new Point(anchorX + (xs[i] + shift - lon0) * xScale, centerY - (ys[i] - lat0) * scale);
                            if (i == 0) ctx.BeginFigure(point, true);
                            else ctx.LineTo(point);
                        }
                        // Figures begin filled and are closed so each ring renders as a solid land
                        // polygon.
                        ctx.EndFigure(true);
                    }
            }
            context.DrawGeometry(new SolidColorBrush(palette.MapLand), null, figure);

            if (Place is { Latitude: not null, Longitude: not null })
            {
                // Nodes are pinned in green, the user's own location in grey, each drawn as a
                // translucent halo, then a solid dot, then a white centre.
                string hex = Place.IsNode ? "#29A854" : "#8E8E93";
                var dot = new Point(anchorX, centerY);
                context.DrawEllipse(new SolidColorBrush(Color.Parse(hex), 0.25), null, dot, 11, 11);
                context.DrawEllipse(new SolidColorBrush(Color.Parse(hex)), null, dot, 6, 6);
                context.DrawEllipse(Brushes.White, null, dot, 2, 2);
            }
        }
    }
}
