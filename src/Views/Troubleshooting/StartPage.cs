/*
 * Builds the troubleshooting start view: an intro line, a search box, a checkup card and a results
 * area. Each change to the search text rebuilds the results from scratch, as all categories with
 * their problems, as the search matches, or as a no-results prompt with a support button. The
 * checkup card is redrawn from two fields, progress and found, when a checkup starts, reports
 * progress and ends. Picking a problem row calls the open callback with that problem and a text
 * naming where it was picked. Whether remote access is enabled is read from its callback when a
 * run starts.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services.Troubleshooting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace ZalreBex.Desktop.Views.Troubleshooting;

/// <summary>Search, the full checkup and the category list.</summary>
internal sealed class StartPage : StackPanel
{
    readonly TroubleshootEngine engine;
    readonly Func<bool> remoteEnabled;
    readonly Action<Problem, string> open;
    readonly Action contactSupport;
    readonly TextBox search = new() { MinHeight = 34, FontSize = 13 };
    readonly StackPanel checkup = new() { Spacing = 8 };
    readonly StackPanel results = new() { Spacing = 14 };
    /// <summary>
    /// Null means no checkup has finished, so no result line shows; an empty list shows the "none
    /// found" line.
    /// </summary>
    IReadOnlyList<Problem>? found;
    /// <summary>
    /// Non-null only while a checkup runs; it disables the run button and is the text beside the
    /// spinner.
    /// </summary>
    string? progress;

    public StartPage(TroubleshootEngine engine, Func<bool> remoteEnabled,
        Action<Problem, string> open, Action contactSupport, string? initial = null)
    {
        this.engine = engine;
        this.remoteEnabled = remoteEnabled;
        this.open = open;
        this.contactSupport = contactSupport;
        Spacing = 14;
        Margin = new Thickness(24, 20, 24, 24);
        Children.Add(Components.Text(Localizer.T("troubleshoot.intro"), 13, Components.Muted));

        search.PlaceholderText = Localizer.T("troubleshoot.search");
        // The text is set before the TextChanged handler is attached, so the first results come
        // from the explicit ShowResults call below.
        search.Text = initial;
        AutomationProperties.SetName(search, Localizer.T("troubleshoot.search"));
        search.TextChanged += (_, _) => ShowResults();
        Children.Add(search);

        // Added before the results panel, so it stays above them whatever the results show.
        Children.Add(TroubleshootStyle.Card(checkup, 12));   // always shown, above the results
        Children.Add(results);

        ShowCheckup();
        ShowResults();
    }

    /// <summary>
    /// Lets the owning window keep the search text when it switches to a problem and back.
    /// </summary>
    public string? Query => search.Text;

    void ShowResults()
    {
        results.Children.Clear();
        // Trimming means a query of only spaces counts as empty and shows the category list.
        var query = search.Text?.Trim() ?? "";
        if (query.Length == 0)
        {
            foreach (var category in TroubleshootCatalog.Categories)
                results.Children.Add(CategoryCard(category));
            return;
        }

        var matches = TroubleshootSearch.Find(query);
        if (matches.Count == 0)
        {
            var none = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16) };
            none.Children.Add(Center(Components.Medium(Localizer.T("troubleshoot.noResults"), 14)));
            none.Children.Add(Center(Components.Text(Localizer.T("troubleshoot.noResultsDetail"), 12, Components.Muted)));
            none.Children.Add(Center(Components.Button(Localizer.T("troubleshoot.contactSupport"), () =>
            {
                // The query that found nothing is logged before the support flow starts.
                engine.Log.Note($"search \"{query}\": no results");
                contactSupport();
            })));
            results.Children.Add(none);
            return;
        }

        var group = new StackPanel { Spacing = 2 };
        foreach (var problem in matches)
            group.Children.Add(TroubleshootStyle.ProblemRow(TroubleshootText.Title(problem),
                TroubleshootText.Category(problem.Category),
                () => open(problem, $"from search \"{query}\"")));
        results.Children.Add(TroubleshootStyle.Card(group, 6));
    }

    Control CategoryCard(Category category)
    {
        // One snapshot feeds both the count pill and the rows, so they agree.
        var problems = new List<Problem>(TroubleshootCatalog.In(category.Id));
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10,
            Margin = new Thickness(8, 4, 8, 6) };
        var glyph = Components.Icon(category.Glyph, 16, Components.Accent);
        glyph.Width = 22;
        var name = Components.Medium(TroubleshootText.Category(category.Id), 14);
        name.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(glyph);
        Grid.SetColumn(name, 1);
        head.Children.Add(name);
        var count = TroubleshootStyle.Pill(problems.Count.ToString(CultureInfo.CurrentCulture));
        Grid.SetColumn(count, 2);
        head.Children.Add(count);

        var stack = new StackPanel { Spacing = 0 };
        stack.Children.Add(head);
        foreach (var problem in problems)
            stack.Children.Add(TroubleshootStyle.ProblemRow(TroubleshootText.Title(problem), null,
                () => open(problem, $"from category {category.Id}")));
        return TroubleshootStyle.Card(stack, 6);
    }

    /// <summary>Search is the main action, so the checkup stays out of its way until asked.</summary>
    void ShowCheckup()
    {
        checkup.Children.Clear();
        var running = progress is not null;

        // The button stays where it is, the state reads beside it.
        var run = Components.Prominent(Localizer.T("troubleshoot.runCheckup"), () => _ = RunCheckupAsync());
        run.IsEnabled = !running;
        // While running, a spinner with the progress text; before any finished run, nothing;
        // after, the count of problems found, in green when it is zero.
        var state = running
            ? Components.Row(Components.Spinner(14), Components.Text(progress!, 12, Components.Muted))
            : found is null ? null
            : Components.Row(Components.Text(
                found.Count == 0 ? Localizer.T("troubleshoot.checkupNone")
                    : Localizer.F("troubleshoot.checkupFound", found.Count), 13,
                found.Count == 0 ? Components.Green : null));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        row.Children.Add(run);
        if (state is not null)
        {
            state.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(state, 1);
            row.Children.Add(state);
        }
        checkup.Children.Add(row);

        // Rows for the found problems appear under the button row only after a run has finished.
        foreach (var problem in found ?? Array.Empty<Problem>())
            checkup.Children.Add(TroubleshootStyle.ProblemRow(TroubleshootText.Title(problem),
                TroubleshootText.Summary(problem), () => open(problem, "from full checkup")));
    }

    async Task RunCheckupAsync()
    {
        // Progress is set and found cleared before the first redraw, so the button is disabled and
        // old results vanish at once.
        progress = Localizer.T("troubleshoot.checkupRunning");
        found = null;
        ShowCheckup();
        try
        {
            // Each progress report redraws the card, for example with "3/10" appended after the
            // running text.
            found = await FullCheckup.RunAsync(engine, remoteEnabled(),
                (done, total) => { progress = $"{Localizer.T("troubleshoot.checkupRunning")} {done}/{total}"; ShowCheckup(); });
        }
        catch (Exception ex)
        {
            ZalreBex.Desktop.Services.DiagnosticLog.Append($"Full checkup failed: {ex.Message}");
            // A failed run is logged, then shown the same way as a run that found nothing.
            found = Array.Empty<Problem>();
        }
        // Clearing progress re-enables the run button on the next redraw.
        progress = null;
        ShowCheckup();
    }

    static Control Center(Control c)
    {
        c.HorizontalAlignment = HorizontalAlignment.Center;
        // A text block also gets centered line alignment, so wrapped lines stay centered, not only
        // the block.
        if (c is TextBlock text) text.TextAlignment = Avalonia.Media.TextAlignment.Center;
        return c;
    }
}
