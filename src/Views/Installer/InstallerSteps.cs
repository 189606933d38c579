using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using static ZalreBex.Desktop.Views.Components;

namespace ZalreBex.Desktop.Views.Installer;

/// <summary>The progress step list — spinners until a step finishes, then a check
/// badge replaces the spinner. Each new step fades in.</summary>
sealed class InstallerSteps : StackPanel
{
    readonly List<(string message, ContentControl badge)> steps = new();

    public InstallerSteps()
    {
        Width = 360;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>The installer calls this per step: same message = spinner progress, new message
    /// = the previous step completes and a new row appears. <c>fraction = 1</c> completes all.</summary>
    public void Report(string message, double fraction)
    {
        // A repeated message means the current step is still running, so the list is left as is.
        if (steps.Count > 0 && steps[^1].message == message) return;

        // Every earlier row is marked done, including ones already done; the step just superseded
        // is the one that changes.
        foreach (var (_, previous) in steps)
            previous.Content = Done();

        // At fraction 1 or above all rows are done and no new row is added for the final message.
        if (fraction >= 1) return;

        var badge = new ContentControl { Width = 20, Height = 20, Content = Working() };
        // Trailing ellipses and dots are trimmed for display only; the untrimmed message is kept
        // for the repeat check.
        var label = Text(message.TrimEnd('…', '.'), 13);
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*"), ColumnSpacing = 12, Margin = new Thickness(0, 7), Opacity = 0,
            Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) } } };
        row.Children.Add(badge);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        Children.Add(row);
        steps.Add((message, badge));
        // Posting at Background priority lets the row render once at opacity 0 first, so the
        // change to 1 runs the fade instead of jumping.
        Dispatcher.UIThread.Post(() => row.Opacity = 1, DispatcherPriority.Background);
    }

    /// <summary>Mark the in-flight step failed (red cross).</summary>
    public void Fail()
    {
        // Does nothing before the first step; otherwise only the newest row gets the cross.
        if (steps.Count > 0)
            steps[^1].badge.Content = BadgeIcon("CrossFill", 18, Red);
    }

    static Control Working()
    {
        var spinner = Spinner(15);
        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        spinner.VerticalAlignment = VerticalAlignment.Center;
        return spinner;
    }

    static Control Done() => BadgeIcon("CheckMark", 18, Green);
}
