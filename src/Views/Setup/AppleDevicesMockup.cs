/*
 * Builds a fixed tree of borders, bars and icons for a sidebar and a device page, and keeps
 * references to the few parts that change. Update(t) then sets their opacity, backgrounds, text
 * and visibility from a single time value in seconds, so each frame depends only on t and nothing
 * carries over between frames. While the control is attached, a dispatcher timer feeds Update the
 * stopwatch time wrapped to the 7.6 second loop. When motion is off, one call to Update(4) freezes
 * a still frame instead. The static helpers build the parts that never change after construction.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Views.Icons;

namespace ZalreBex.Desktop.Views.Setup;

/// <summary>
/// Illustrated mock-up of Apple Devices for Windows: a device is chosen in the sidebar, its page appears, the
/// Wi-Fi option is ticked and the button is pressed to apply it. The animation loops every 7.6 seconds and shows a
/// still frame when motion is turned off. It is not an interface, so assistive technology is told that it is an
/// illustration rather than handed controls it does not have.
/// </summary>
internal sealed class AppleDevicesMockup : Border
{
    /// <summary>
    /// Blue is shared by the selected-page marker, the ticked checkbox and the apply button, and
    /// Pressed greys selected rows and the button's resting state.
    /// </summary>
    private static readonly IBrush Blue = Brush.Parse("#2F7CF6");
    private static readonly IBrush Pressed = Brush.Parse("#33808080");
    /// <summary>
    /// The same blue at 16% opacity, painted behind the Wi-Fi row while it is being pointed at.
    /// </summary>
    private static readonly IBrush Highlight = new SolidColorBrush(Color.Parse("#2F7CF6"), .16);
    private static readonly IBrush Placeholder = Brush.Parse("#38808080");

    private readonly Border deviceRow;
    private readonly Border wifiRow;
    private readonly Border checkBox;
    private readonly Border button;
    private readonly TextBlock buttonText;
    /// <summary>
    /// sidebarItems and deviceContent fade in and out together, and emptyState fades the opposite
    /// way in the same cell.
    /// </summary>
    private readonly Control sidebarItems, deviceContent, emptyState;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// 33 ms gives roughly 30 frames per second.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Each touch ellipse shares a Panel with its target, so it is drawn centred on top of it and
    /// stays hidden until Update shows it.
    /// </summary>
    private readonly Ellipse deviceTouch = Touch(), checkTouch = Touch(), buttonTouch = Touch();

    public AppleDevicesMockup()
    {
        Width = 430;
        Height = 196;
        CornerRadius = new CornerRadius(10);
        BorderBrush = Components.Separator;
        BorderThickness = new Thickness(1);
        Background = Components.SubtleFill;
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetName(this, Localizer.T("setup.mockAccessibility"));

        // The selected page is permanently pressed, but it only appears once sidebarItems fades
        // in.
        deviceRow = Selectable(DeviceLabel());
        Border selectedPage = Selectable(SelectedPage(Localizer.T("setup.mockGeneral")));
        selectedPage.Background = Pressed;
        StackPanel pageList = new() { Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        // A heading bar, then the selected page, then five placeholder bars of varying width.
        pageList.Children.Add(Bar(32, 4, Components.Muted, new Thickness(4, 2, 0, 0)));
        pageList.Children.Add(selectedPage);
        foreach (double width in new double[] { 36, 40, 50, 34, 30 })
            pageList.Children.Add(Bar(width, 5, Placeholder, new Thickness(8, 1, 0, 1)));
        sidebarItems = pageList;

        TextBlock title = Components.Text("Apple Devices", 10, null);
        title.FontWeight = FontWeight.SemiBold;
        GlyphIcon search = Components.Icon("Menu", 10, null);
        search.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel sidebar = new() { Spacing = 6, Margin = new Thickness(8, 9) };
        sidebar.Children.Add(title);
        sidebar.Children.Add(search);
        // A Panel stacks its children in one cell, which places the touch ellipse over the device
        // row.
        sidebar.Children.Add(new Panel { Children = { deviceRow, deviceTouch } });
        sidebar.Children.Add(sidebarItems);

        // Update switches the background, border thickness and check mark visibility, and it reads
        // Child with the null-forgiving operator, so the check mark child must stay set.
        checkBox = new Border
        {
            Width = 11,
            Height = 11,
            CornerRadius = new CornerRadius(2),
            BorderBrush = Components.Muted,
            Child = Components.Icon("CheckMark", 7.5, Brushes.White),
        };
        TextBlock wifi = Components.Text(Localizer.T("setup.mockShowOnWifi"), 9.5, null);
        // Two lines with an ellipsis keep a long translation inside the fixed 196 pixel height.
        wifi.MaxLines = 2;
        wifi.TextTrimming = TextTrimming.CharacterEllipsis;

        // A negative margin equal to the horizontal padding lets the highlight extend 4 pixels
        // past each side while the text stays aligned with the other option rows.
        wifiRow = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 3), Margin = new Thickness(-4, 0) };
        wifiRow.Child = OptionRow(new Panel { Children = { checkBox, checkTouch } }, wifi);
        StackPanel options = new() { Spacing = 5 };
        options.Children.Add(Components.Medium(Localizer.T("setup.mockOptions"), 10, null));
        options.Children.Add(OptionRow(PlaceholderBox(), Bar(118, 5, Placeholder)));
        options.Children.Add(wifiRow);
        options.Children.Add(OptionRow(PlaceholderBox(), Bar(140, 5, Placeholder)));

        // Starts empty, and the Update(0) call at the end of the constructor fills it.
        buttonText = Components.Text("", 9.5, null);
        button = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 3), Background = Pressed, Child = buttonText };
        DockPanel iPhone = new() { Margin = new Thickness(12, 10) };
        Grid bottom = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        bottom.Children.Add(StorageBar());
        Panel buttonPanel = new() { Children = { button, buttonTouch } };
        Grid.SetColumn(buttonPanel, 1);
        bottom.Children.Add(buttonPanel);
        // The bottom row is added before content, so the DockPanel's last child, the content,
        // fills the remaining space above it.
        DockPanel.SetDock(bottom, Dock.Bottom);
        iPhone.Children.Add(bottom);

        StackPanel content = new() { Spacing = 8 };
        content.Children.Add(DeviceHeader());
        content.Children.Add(new Border { Height = 1, Background = Components.Separator });
        content.Children.Add(Bar(44, 5, Components.Muted));
        content.Children.Add(Bar(150, 4, Placeholder));
        content.Children.Add(options);
        iPhone.Children.Add(content);
        deviceContent = iPhone;

        emptyState = Components.Icon("PhoneAndLaptop", 30, Components.Tertiary);
        // Both occupy the same cell, so their opposite opacities produce a crossfade.
        Panel right = new() { Children = { emptyState, deviceContent } };

        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("122,*") };
        grid.Children.Add(new Border { Background = Components.SubtleFill, Child = sidebar });
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Child = grid;

        // The modulo wraps elapsed time into the loop, so after 9.0 seconds the frame drawn is t =
        // 1.4.
        timer.Tick += (_, _) => Update(clock.Elapsed.TotalSeconds % 7.6);
        // With motion off, t = 4 shows the page, the ticked box and the blue apply button without
        // a touch, because the touch starts at 4.4. Otherwise the clock restarts so the loop
        // begins at t = 0 each time the control is shown. Motion.Enabled is only read here.
        AttachedToVisualTree += (_, _) => { if (!Motion.Enabled) Update(4); else { clock.Restart(); timer.Start(); } };
        DetachedFromVisualTree += (_, _) => timer.Stop();
        // Sets the initial frame before the control is attached, so it never renders with an empty
        // button label.
        Update(0);
    }

    private void Update(double t)
    {
        // Hidden until 1.4, eased in over 0.4 seconds, fully shown until 7, then eased out over
        // the last 0.6 seconds so it reaches 0 at 7.6 and matches t = 0. For example, t = 1.6
        // gives Ease(0.5) = 0.875.
        double pageVisibility = t < 1.4 ? 0 : t < 1.8 ? Ease((t - 1.4) / .4) : t < 7 ? 1 : 1 - Ease((t - 7) / .6);
        sidebarItems.Opacity = deviceContent.Opacity = pageVisibility;
        emptyState.Opacity = 1 - pageVisibility;

        bool deviceTouched = t is >= .9 and < 1.4;
        deviceTouch.IsVisible = deviceTouched;
        // The device row is touched from 0.9 to 1.4, then stays pressed until the loop wraps.
        deviceRow.Background = deviceTouched || t >= 1.4 ? Pressed : Brushes.Transparent;
        // The Wi-Fi row is highlighted from 2.2 to 3.5 and touched from 3 to 3.5, and the box
        // ticks at 3.2, partway through the touch.
        wifiRow.Background = t is >= 2.2 and < 3.5 ? Highlight : Brushes.Transparent;
        checkTouch.IsVisible = t is >= 3 and < 3.5;

        bool enabled = t >= 3.2;
        checkBox.Background = enabled ? Blue : Brushes.Transparent;
        checkBox.BorderThickness = new Thickness(enabled ? 0 : 1);
        checkBox.Child!.IsVisible = enabled;

        // From 3.2 to 5 the button reads apply in blue, and from 4.4 it is touched and shown
        // darker. After 5 it goes back to sync and grey, while the box stays ticked until the
        // wrap.
        bool waiting = t is >= 3.2 and < 5;
        bool touching = t is >= 4.4 and < 5;
        buttonText.Text = Localizer.T(waiting ? "setup.mockApply" : "setup.mockSync");
        button.Background = waiting ? touching ? Brush.Parse("#2366D1") : Blue : Pressed;
        // ClearValue drops the local white, so the inherited or styled foreground applies again
        // instead of a fixed colour.
        if (waiting) buttonText.Foreground = Brushes.White; else buttonText.ClearValue(TextBlock.ForegroundProperty);
        buttonTouch.IsVisible = touching;
    }

    /// <summary>
    /// Cubic ease-out with clamped input, so values below 0 give 0 and values above 1 give 1. An
    /// input of 0.5 gives 1 - 0.5³ = 0.875.
    /// </summary>
    private static double Ease(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    /// <summary>
    /// As with the Wi-Fi row, the margin cancels the padding, so only the background extends past
    /// the column.
    /// </summary>
    private static Border Selectable(Control content) =>
        new() { CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 3), Margin = new Thickness(-4, 0), Child = content };

    private static Control DeviceLabel()
    {
        // Auto,*,Auto pins the chevron to the right edge, and NoWrap keeps the name on one line in
        // the narrow 122 pixel sidebar.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 5 };
        row.Children.Add(Components.Icon("Phone", 10, null));
        TextBlock name = Components.Text("iPhone", 9.5, null);
        name.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        GlyphIcon chevron = Components.Icon("Chevron", 7, Components.Muted);
        Grid.SetColumn(chevron, 2);
        row.Children.Add(chevron);
        return row;
    }

    private static Control SelectedPage(string text)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        // A thin blue bar marks the selected page.
        row.Children.Add(new Border { Width = 2.5, Height = 10, CornerRadius = new CornerRadius(1.5), Background = Blue });
        TextBlock label = Components.Text(text, 9.5, null);
        label.TextWrapping = TextWrapping.NoWrap;
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// A corner radius of half the height gives rounded ends. Left alignment keeps the given width
    /// inside stretching stack panels.
    /// </summary>
    private static Border Bar(double width, double height, IBrush fill, Thickness margin = default) => new()
    {
        Width = width,
        Height = height,
        CornerRadius = new CornerRadius(height / 2),
        Background = fill,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = margin,
    };

    /// <summary>
    /// Sets vertical alignment on the controls passed in, changing them, before placing them in the
    /// two columns.
    /// </summary>
    private static Control OptionRow(Control box, Control text)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 7 };
        box.VerticalAlignment = VerticalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(box);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    private static Control PlaceholderBox() => new Border
    {
        Width = 11,
        Height = 11,
        CornerRadius = new CornerRadius(2),
        BorderBrush = Components.Muted,
        BorderThickness = new Thickness(1),
    };

    private static Control DeviceHeader()
    {
        StackPanel lines = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(Components.Medium("iPhone", 10.5, null));
        lines.Children.Add(Bar(96, 4, Placeholder));
        // A battery outline with a green fill 11 pixels wide.
        Border battery = new()
        {
            Width = 18,
            Height = 9,
            CornerRadius = new CornerRadius(2),
            BorderBrush = Components.Muted,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Border { Width = 11, Background = Components.Green, CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Left },
        };
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        row.Children.Add(Components.Icon("Phone", 18, null));
        Grid.SetColumn(lines, 1);
        row.Children.Add(lines);
        Grid.SetColumn(battery, 2);
        row.Children.Add(battery);
        return row;
    }

    private static Control StorageBar()
    {
        // Star columns split the width 3:4:3:2:6 out of 18, so the first segment takes 3/18. A 1
        // pixel right margin on every segment but the last leaves gaps, and the clipping border
        // rounds the outer ends.
        Grid fill = new() { ColumnDefinitions = new ColumnDefinitions("3*,4*,3*,2*,6*"), Height = 7, VerticalAlignment = VerticalAlignment.Center };
        var colours = new[] { "#F5C518", "#E5484D", "#2F7CF6", "#8E8E93", "#22808080" };
        for (int i = 0; i < colours.Length; i++)
        {
            Border segment = new() { Background = Brush.Parse(colours[i]), Margin = new Thickness(0, 0, i < colours.Length - 1 ? 1 : 0, 0) };
            Grid.SetColumn(segment, i);
            fill.Children.Add(segment);
        }
        return new Border { CornerRadius = new CornerRadius(3.5), ClipToBounds = true, Child = fill, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Not hit-testable, so the ellipse never takes pointer input from the element it covers.
    /// </summary>
    private static Ellipse Touch() => new()
    {
        Width = 16,
        Height = 16,
        IsVisible = false,
        IsHitTestVisible = false,
        Fill = new SolidColorBrush(Color.Parse("#2F7CF6"), .35),
        Stroke = new SolidColorBrush(Color.Parse("#2F7CF6"), .8),
        StrokeThickness = 1.5,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
