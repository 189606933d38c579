/*
 * Builds one grid row per troubleshooting check from a ProblemSession's current state: a status
 * mark, the check's title and detail, and, when the check needs attention and has a fix, the UI
 * for that fix's phase. Each call reads the session afresh and holds no state of its own apart
 * from the details toggle. Buttons call back into the session (RequestFixAsync, ConfirmAsync,
 * Cancel), and the page rebuilds the rows when the session reports a change. Checks that neither
 * pass nor are informational also get a collapsed technical line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Views.Troubleshooting;

internal static class CheckRow
{
    /// One check: its problem or its reassurance on the left; the check's
    /// one fix right of it when the check needs attention and the walk
    /// produced a fix for it.
    public static Control Create(ProblemSession session, string id, bool primaryFix)
    {
        // A null result means the check has not reported yet, so the row shows the "checking" text
        // and a spinner mark.
        var result = session.Result(id);
        var middle = new StackPanel { Spacing = 3 };
        middle.Children.Add(Components.Medium(TroubleshootText.CheckTitle(id), 13));
        middle.Children.Add(Components.Text(
            result is null ? Localizer.T("troubleshoot.checking") : TroubleshootText.Detail(result),
            12, Components.Muted));

        Control? fixButton = null;
        // Both conditions must hold: NeedsAttention is true and Fix is non-null, which binds it to
        // fix. Otherwise no fix UI or button is added.
        if (result is { NeedsAttention: true, Fix: { } fix })
        {
            var progress = session.Fix(fix);
            switch (progress.Phase)
            {
                case FixPhase.Confirming:
                    middle.Children.Add(Confirmation(session, fix));
                    break;
                case FixPhase.Running:
                {
                    var spin = Components.Row(Components.Spinner(12),
                        Components.Text(Localizer.T("troubleshoot.fixing"), 12, Components.Muted));
                    spin.Spacing = 6;
                    middle.Children.Add(spin);
                    break;
                }
                // Any other phase lands here, including Succeeded, Failed and Canceled. The fix
                // button is added next to any outcome line, so it shows again once a fix has
                // finished.
                default:
                {
                    if (Outcome(progress) is { } outcome)
                        middle.Children.Add(outcome);
                    var label = TroubleshootText.FixLabel(fix);
                    // The page passes true only when this row's fix is the single safe fix and no
                    // Fix-all button is shown.
                    var button = primaryFix
                        ? Components.Prominent(label, () => session.RequestFixAsync(fix))
                        : Components.Button(label, () => session.RequestFixAsync(fix));
                    // The button is disabled while any fix runs or a check walk is in progress.
                    button.IsEnabled = !session.IsFixing && !session.IsChecking;
                    fixButton = button;
                    break;
                }
            }
        }

        // This runs after the fix UI, so the disclosure always sits at the bottom of the middle
        // column.
        if (result is not null && Technical(result) is { } technical)
            middle.Children.Add(technical);

        var mark = result is null
            ? Components.Spinner(18)
            : TroubleshootStyle.Mark(result.Status, 20);
        // Top alignment keeps the mark beside the title when the middle column grows taller.
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 1, 0, 0);

        // The mark stays in the default column 0, which is 22 wide and fits the 20 or 18 mark. The
        // Auto column takes no width when no fix button is added.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22,*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 4),
        };
        row.Children.Add(mark);
        Grid.SetColumn(middle, 1);
        row.Children.Add(middle);
        if (fixButton is not null)
        {
            fixButton.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(fixButton, 2);
            row.Children.Add(fixButton);
        }
        return row;
    }

    /// The row's line once a fix resolved; null while the fix still waits
    /// (confirming or running) so the check renders its actions again.
    public static Control? Outcome(FixProgress progress) => progress.Phase switch
    {
        FixPhase.Succeeded => Components.Text(
            TroubleshootText.FixOutcome(progress.Result) ?? Localizer.T("troubleshoot.fixed"),
            12, Components.Green),
        FixPhase.Failed => Components.Text(
            TroubleshootText.FixOutcome(progress.Result) ?? Localizer.T("troubleshoot.fixFailed"),
            12, Components.Orange),
        FixPhase.Canceled => Components.Text(Localizer.T("troubleshoot.fixCanceled"), 12, Components.Muted),
        _ => null,
    };

    private static Control Confirmation(ProblemSession session, string fix)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Components.Text(
            TroubleshootText.FixConfirmation(fix) ?? TroubleshootText.FixLabel(fix), 12));
        panel.Children.Add(Components.Row(
            Components.Button(Localizer.T("troubleshoot.cancel"), () => session.Cancel(fix)),
            Components.Prominent(Localizer.T("troubleshoot.confirm"),
                () => session.ConfirmAsync(fix))));
        // The fill and the border use the same colour, at 0.12 and 0.35 opacity.
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F59E0B"), 0.12),
            BorderBrush = new SolidColorBrush(Color.Parse("#F59E0B"), 0.35),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 4, 0, 0),
            Child = panel,
        };
    }

    /// The check's raw status and note behind a disclosure; passing and
    /// informational checks render none.
    private static Control? Technical(CheckResult result)
    {
        // Ok and Info results get no disclosure; the caller adds nothing when this returns null.
        if (result.Status is CheckStatus.Ok or CheckStatus.Info) return null;
        var details = TroubleshootLog.Details(result.Data);
        // With empty details the text is just "id · status"; otherwise " · details" is appended.
        var text = Components.Text(
            result.Id + " · " + TroubleshootDecoder.StatusName(result.Status)
                + (details.Length > 0 ? " · " + details : ""),
            11, Components.Muted);
        text.FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace");
        // The text starts hidden, and only the toggle below reveals it.
        text.IsVisible = false;

        var label = Localizer.T("troubleshoot.details");
        // Declaring toggle first lets the lambda capture it. The lambda runs only on click, after
        // assignment, which is why the null-forgiving operator holds.
        Button? toggle = null;
        toggle = Components.Link("▸ " + label, () =>
        {
            text.IsVisible = !text.IsVisible;
            toggle!.Content = (text.IsVisible ? "▾ " : "▸ ") + label;
        }, color: Components.Muted);
        toggle.FontSize = 11;
        toggle.Padding = new Thickness(0, 2);
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        // A fixed automation name keeps screen readers from announcing the arrow glyph, and it
        // stays stable across toggles.
        Avalonia.Automation.AutomationProperties.SetName(toggle, label);

        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(toggle);
        panel.Children.Add(text);
        return panel;
    }
}
