/*
 * Builds the popup's notice row for one announcement. Its severity picks one tint that colors the
 * icon, the fill and the outline. A fixed icon column sits beside a stack of title, message and
 * links.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Services.Announcements;
using ZalreBex.Desktop.Views.Icons;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Views;

/// A custom notice shown at the top of the popup. The row has a tinted fill
/// and border carrying the severity color at a light opacity.
internal static class AnnouncementBanner
{
    public static Control Create(Announcement announcement, AnnouncementService service)
    {
        // Critical and Warning get their own colors; Info and any other severity fall to the blue
        // default.
        var tint = announcement.Severity switch
        {
            AnnouncementSeverity.Critical => Color.Parse("#E5484D"),
            AnnouncementSeverity.Warning => Color.Parse("#F59E0B"),
            _ => Color.Parse("#0A84FF"),
        };

        // Only Info shows the Info glyph; every other severity shows Warning.
        var icon = Components.Icon(
            announcement.Severity == AnnouncementSeverity.Info
                ? "Info" : "Warning",
            14, new SolidColorBrush(tint));
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);

        var title = Components.Medium(announcement.Title, 12);
        // Long titles wrap to at most two lines, then end in an ellipsis.
        title.MaxLines = 2;
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var text = new StackPanel { Spacing = 5 };
        text.Children.Add(title);
        text.Children.Add(Components.Text(announcement.Message, 11, Components.Muted));

        var actions = Components.Row();
        actions.Spacing = 12;
        // The learn-more link is added only when SafeActionUrl is set; without an ActionTitle it
        // uses the localized default text.
        if (announcement.SafeActionUrl != null)
        {
            var learn = Components.Link(
                announcement.ActionTitle ?? Localizer.T("announcements.learnMore"),
                () => AnnouncementService.OpenAction(announcement));
            learn.FontSize = 11;
            learn.FontWeight = FontWeight.SemiBold;
            learn.Padding = new Thickness(0);
            actions.Children.Add(learn);
        }
        // Dismiss is always added and hands the announcement to the service instance passed in.
        var dismiss = Components.Link(
            Localizer.T("announcements.dismiss"),
            () => service.Dismiss(announcement), Components.Muted);
        dismiss.FontSize = 11;
        dismiss.Padding = new Thickness(0);
        actions.Children.Add(dismiss);
        text.Children.Add(actions);

        // The first column is fixed at 20 pixels for the 14-pixel icon; the text takes the
        // remaining width.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*"),
            ColumnSpacing = 10,
        };
        body.Children.Add(icon);
        // The icon stays in the default column 0.
        Grid.SetColumn(text, 1);
        body.Children.Add(text);

        return new Border
        {
            Background = new SolidColorBrush(tint, 0.12),
            BorderBrush = new SolidColorBrush(tint, 0.25),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(12, 0),
            Child = body,
        };
    }
}
