using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Views.Troubleshooting;

/// A checklist page: the category's plain-language checks, each
/// self-detecting and either reporting its problem or offering its one safe
/// fix inline, plus optional steps the user ticks off. Every string goes
/// through the catalog.
internal sealed class ProblemPage : StackPanel
{
    private readonly ProblemSession session;
    private readonly Action contactSupport;
    private readonly StackPanel checks = new() { Spacing = 6 };
    private readonly StackPanel actions = new() { Spacing = 10 };
    private bool redrawQueued;

    public ProblemPage(ProblemSession session, Action contactSupport)
    {
        this.session = session;
        this.contactSupport = contactSupport;
        Spacing = 12;
        Margin = new Thickness(24, 20, 24, 24);

        var problem = session.Problem;
        Children.Add(Components.Medium(TroubleshootText.Title(problem), 18));
        var summary = TroubleshootText.Summary(problem);
        // A null or empty summary adds nothing, so no blank muted line takes up spacing.
        if (summary is { Length: > 0 })
            Children.Add(Components.Text(summary, 13, Components.Muted));

        Children.Add(TroubleshootStyle.Heading(Localizer.T("troubleshoot.checks")));
        Children.Add(TroubleshootStyle.Card(checks, padding: 12));
        Children.Add(actions);

        // The steps section, including its heading, is left out when the problem has no steps.
        if (problem.StepCount > 0)
            Children.Add(Steps(problem));

        Children.Add(Footer());

        // The first draw runs before subscribing, so the page shows current state even if the
        // session never raises Changed.
        Redraw();
        session.Changed += QueueRedraw;
        // Unsubscribing on detach keeps the session from holding this page alive and posting
        // redraws to a page no longer shown.
        DetachedFromVisualTree += (_, _) => session.Changed -= QueueRedraw;
    }

    // The session announces progress per check while walking; a run of those
    // coalesces into exactly one redraw so the page never rebuilds mid-walk.
    private void QueueRedraw()
    {
        if (redrawQueued) return;
        redrawQueued = true;
        // The flag is cleared inside the posted callback, before Redraw, so a change arriving
        // during or after this redraw queues a fresh one rather than being dropped.
        Dispatcher.UIThread.Post(() => { redrawQueued = false; Redraw(); });
    }

    /// Rebuilds the check rows and the Fix-all control from the session
    /// state. With a single safe fix, the row whose check produced it shows
    /// that fix as the prominent action.
    internal void Redraw()
    {
        // Fix-all only appears with two or more safe fixes and not while a check walk runs; with
        // exactly one, that fix stays on its row instead.
        var safe = session.SafeFixes;
        var batch = safe.Count > 1 && !session.IsChecking;

        checks.Children.Clear();
        bool first = true;
        foreach (var checkId in session.Problem.Checks)
        {
            // A divider goes between rows only, never before the first: three checks give two
            // dividers.
            if (!first) checks.Children.Add(Components.Divider(34));
            first = false;
            // Only the row whose result's Fix equals the single safe fix gets the prominent
            // button; every other row, and every row in batch mode, gets a plain one.
            var onRow = !batch && safe.Count == 1 && session.Result(checkId)?.Fix == safe[0];
            checks.Children.Add(CheckRow.Create(session, checkId, onRow));
        }

        actions.Children.Clear();
        if (batch)
        {
            var fixAll = Components.Prominent(Localizer.T("troubleshoot.fixAll"), () => session.FixAllAsync());
            fixAll.IsEnabled = !session.IsFixing;
            fixAll.HorizontalAlignment = HorizontalAlignment.Left;
            actions.Children.Add(fixAll);
        }

        if (session.AllGood)
            actions.Children.Add(Components.Text(Localizer.T("troubleshoot.allGood"), 12, Components.Green));

        // Further fixes render one click each; each waits its own
        // confirmation like any other fix, and its outcome line stays visible.
        if (session.MoreFixes is { Count: > 0 } more)
        {
            var row = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            foreach (var fix in more)
            {
                var progress = session.Fix(fix);
                var button = Components.Button(TroubleshootText.FixLabel(fix),
                    () => session.RequestFixAsync(fix));
                // A further-fix button is disabled while any fix runs, and also while its own fix
                // is Running.
                button.IsEnabled = !session.IsFixing
                    && progress.Phase != FixPhase.Running;
                row.Children.Add(button);
            }
            actions.Children.Add(TroubleshootStyle.Heading(Localizer.T("troubleshoot.moreFixes")));
            actions.Children.Add(row);
            // Confirmations and outcome lines go below the button row, in the same order as the
            // buttons, so each can be matched to its fix by label.
            foreach (var fix in more)
            {
                if (session.Fix(fix).Phase == FixPhase.Confirming)
                    actions.Children.Add(MoreFixConfirmation(fix));
                else
                {
                    // Outcome builds its lines with Components.Text, and they are treated here as
                    // TextBlocks; the text is re-prefixed with the fix label because these lines
                    // sit apart from any check row.
                    var outcome = (TextBlock?)CheckRow.Outcome(session.Fix(fix));
                    if (outcome is not null)
                        actions.Children.Add(Components.Text(
                            TroubleshootText.FixLabel(fix) + ": " + outcome.Text,
                            12, outcome.Foreground!));
                }
            }
        }

        // Hiding the empty panel stops the parent's spacing from leaving a gap where no action or
        // message is shown.
        actions.IsVisible = actions.Children.Count > 0;
    }

    private Control MoreFixConfirmation(string fix)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Components.Text(
            TroubleshootText.FixConfirmation(fix) ?? TroubleshootText.FixLabel(fix), 12));
        panel.Children.Add(Components.Row(
            Components.Button(Localizer.T("troubleshoot.cancel"), () => session.Cancel(fix)),
            Components.Prominent(Localizer.T("troubleshoot.confirm"),
                () => session.ConfirmAsync(fix))));
        return TroubleshootStyle.Card(panel, padding: 10);
    }

    private Control Steps(Problem problem)
    {
        var list = new StackPanel { Spacing = 6 };
        for (int i = 0; i < problem.StepCount; i++)
        {
            // The loop variable is copied into step so each handler ticks the step its box shows.
            int step = i;
            var text = Components.Text(TroubleshootText.Step(problem, step), 13);
            var box = new CheckBox
            {
                Content = text,
                IsChecked = session.IsTicked(step),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // A null IsChecked counts as unticked.
            box.IsCheckedChanged += (_, _) => session.Tick(step, box.IsChecked ?? false);
            list.Children.Add(box);
        }

        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(TroubleshootStyle.Heading(Localizer.T("troubleshoot.steps")));
        section.Children.Add(TroubleshootStyle.Card(list, padding: 12));
        return section;
    }

    private Control Footer()
    {
        var checkAgain = Components.Button(Localizer.T("troubleshoot.checkAgain"), () => session.CheckAsync());

        // A wrapping secondary action never sells "Still not working?" or its
        // long translations short: the link wraps to two text lines beside
        // Check again instead of being cut off.
        var contact = Components.Link(Localizer.T("troubleshoot.stillNotWorking"), () =>
        {
            session.StillNotWorking();
            contactSupport();
        });
        // The link's content is replaced with a wrapping, right-aligned TextBlock; the automation
        // name is then set from the same string so screen readers read the label rather than the
        // content object.
        contact.Content = new TextBlock
        {
            Text = Localizer.T("troubleshoot.stillNotWorking"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
        };
        Avalonia.Automation.AutomationProperties.SetName(contact,
            Localizer.T("troubleshoot.stillNotWorking"));

        // Auto sizes the first column to Check again, and star gives the link the remaining width
        // to wrap into.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 16,
            Margin = new Thickness(0, 8, 0, 0),
        };
        footer.Children.Add(checkAgain);
        contact.VerticalAlignment = VerticalAlignment.Center;
        contact.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(contact, 1);
        footer.Children.Add(contact);
        return footer;
    }
}
