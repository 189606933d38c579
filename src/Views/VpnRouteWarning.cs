/*
 * Builds a collapsible warning panel that lists networks with VPN route problems taken from a JSON
 * footer. The expanded state lives in the shared settings and is saved on each header click. Apply
 * then derives the body's visibility, the chevron's rotation and the tooltip from that setting.
 * Show hides the whole panel for an empty list and fills in the text otherwise. ForFooter returns
 * networks only when a VPN is present and routes are installed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views.Icons;

namespace ZalreBex.Desktop.Views;

internal sealed class VpnRouteWarning
{
    private readonly AppSettings settings = AppSettings.Shared;
    private readonly Button header;
    private readonly TextBlock body = Components.Text("", 11, Components.Muted);
    /// <summary>
    /// Attached to the chevron so that Apply can turn it 90 degrees when the panel is expanded.
    /// </summary>
    private readonly RotateTransform turn = new();

    public Border View { get; }

    public VpnRouteWarning()
    {
        var title = Components.Medium(Localizer.T("menu.vpnUnroutedTitle"), 11);
        title.VerticalAlignment = VerticalAlignment.Center;
        var warning = Components.Icon("Warning", 14, Components.Orange);
        var chevron = Components.Icon("Chevron", 10, Components.Muted);
        chevron.RenderTransform = turn;
        var label = new Grid { ColumnDefinitions = new("18,*,Auto"), ColumnSpacing = 8 };
        label.Children.Add(warning);
        Grid.SetColumn(title, 1);
        label.Children.Add(title);
        Grid.SetColumn(chevron, 2);
        label.Children.Add(chevron);
        header = new Button
        {
            Content = label,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new(0),
            Padding = new(10, 7),
            CornerRadius = new(9),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(header, Localizer.T("menu.vpnUnroutedTitle"));
        header.Click += (_, _) =>
        {
            // The setting is toggled and saved before Apply reads it back.
            settings.ExpandedVpnRouteWarning = !settings.ExpandedVpnRouteWarning;
            settings.Save();
            Apply();
        };
        body.Margin = new(36, 0, 10, 8);
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        // The panel starts hidden, and only Show makes it visible.
        View = new Border { Background = Avalonia.Media.Brush.Parse("#1C808080"), CornerRadius = new(9), Child = stack, IsVisible = false };
        Apply();
    }

    private void Apply()
    {
        var expanded = settings.ExpandedVpnRouteWarning;
        body.IsVisible = expanded;
        turn.Angle = expanded ? 90 : 0;
        // While collapsed, the full text is still available as a tooltip; when expanded, the
        // tooltip is removed because the text is already visible.
        ToolTip.SetTip(header, expanded ? null : body.Text);
    }

    public void Show(IReadOnlyList<string> networks)
    {
        View.IsVisible = networks.Count > 0;
        // Every network passed is listed in the text.
        body.Text = networks.Count > 0 ? Localizer.F("menu.vpnUnroutedText", string.Join(", ", networks)) : "";
        // Apply runs again so the tooltip picks up the new text.
        Apply();
    }

    public static string[] ForFooter(JsonElement footer, bool hasVpn, bool routesInstalled) =>
        hasVpn && routesInstalled ? Networks(footer) : [];

    /// <summary>
    /// Keeps only array items that are objects with a string network property and removes
    /// duplicates in first-seen order. For example, two items for network a and one item without a
    /// network give just a. A missing or non-array property gives an empty array.
    /// </summary>
    public static string[] Networks(JsonElement footer) =>
        footer.TryGetProperty("vpn_route_problems", out var problems) && problems.ValueKind == JsonValueKind.Array
            ? problems.EnumerateArray()
                .Where(p => p.ValueKind == JsonValueKind.Object && p.TryGetProperty("network", out var net) && net.ValueKind == JsonValueKind.String)
                .Select(p => p.GetProperty("network").GetString()!)
                .Distinct()
                .ToArray()
            : [];
}
