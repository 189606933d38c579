/*
 * An animated phone illustration that loops a scripted sequence. A row is tapped, a bottom sheet
 * slides up, the supplied address is typed into a field, Save is tapped, and the sheet closes with
 * the row's value switched on. The constructor builds the visual tree once and keeps references
 * only to the parts that change. Update(t) sets every changing property from one time value in
 * seconds, so any frame can be drawn directly with no carried-over state. While the control is
 * attached, a DispatcherTimer calls Update with stopwatch time wrapped to a 7.2 s cycle; when
 * Motion.Enabled is false, one still frame is shown instead.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using ZalreBex.Desktop.Localization;
using System;
using System.Diagnostics;

namespace ZalreBex.Desktop.Views.RemoteDevice;

internal sealed class RemoteAccessMockup : Border
{
    private static readonly IBrush Screen = Brush.Parse("#0E0E10");
    private static readonly IBrush Card = Brush.Parse("#1C1C1E");
    private static readonly IBrush Field = Brush.Parse("#2C2C2E");
    private static readonly IBrush Secondary = Brush.Parse("#8E8E93");
    private static readonly IBrush Red = Brush.Parse("#E5484D");
    private static readonly IBrush Pressed = Brush.Parse("#3A3A3C");
    private readonly string address;
    /// <summary>
    /// Restarted on attach, so each showing begins the loop at t = 0 rather than at whatever time
    /// has passed since construction.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// A 33 ms interval gives roughly 30 frames per second.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Border remoteRow;
    private readonly Border saveButton;
    private readonly Border field;
    private readonly Border dim;
    private readonly Border sheet;
    private readonly TextBlock remoteValue;
    private readonly TextBlock fieldText;
    private readonly Ellipse rowTouch;
    private readonly Ellipse saveTouch;
    /// <summary>
    /// Drives the sheet's RenderTransform, so moving it needs no relayout. Update(0) immediately
    /// replaces the starting Y with 314.
    /// </summary>
    private readonly TranslateTransform slide = new(0, 346);

    public RemoteAccessMockup(string address, string companionTitle, bool phoneConnected)
    {
        this.address = address;
        Width = 160;
        Height = 346;
        CornerRadius = new CornerRadius(30);
        Background = Screen;
        BorderBrush = Brush.Parse("#4A4A4E");
        BorderThickness = new Thickness(3);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        ClipToBounds = true;
        AutomationProperties.SetName(this, Localizer.T("remote.enterAddressTitle"));

        remoteValue = Label("", 8.5, Secondary, horizontal: Avalonia.Layout.HorizontalAlignment.Left);
        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 5 };
        title.Children.Add(Components.Icon("Globe", 10, Brushes.White));
        var name = Label(Localizer.T("remote.mockRemoteAccess"), 9, Brushes.White, horizontal: Avalonia.Layout.HorizontalAlignment.Left);
        Grid.SetColumn(name, 1);
        title.Children.Add(name);
        Grid.SetColumn(remoteValue, 2);
        title.Children.Add(remoteValue);
        rowTouch = Touch();
        // The touch dot shares a Panel with the title, so it is drawn centred over the row.
        remoteRow = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(5),
            Child = new Panel { Children = { title, rowTouch } } };

        var content = new StackPanel { Spacing = 5, Children = {
            Label(companionTitle, 9, Brushes.White, FontWeight.SemiBold, Avalonia.Layout.HorizontalAlignment.Left),
            Label(Localizer.T(phoneConnected ? "remote.mockConnectedWifi" : "remote.mockNotConnected"), 8, Secondary, horizontal: Avalonia.Layout.HorizontalAlignment.Left),
            remoteRow
        } };
        var remote = new Border { Background = Card, CornerRadius = new CornerRadius(12), Padding = new Thickness(8), Child = content };
        var companion = new StackPanel { Margin = new Thickness(9, 36, 9, 0), Spacing = 6, Children = {
            Label(Localizer.T("remote.mockDeviceLocation"), 9.5, Brushes.White, FontWeight.SemiBold, Avalonia.Layout.HorizontalAlignment.Center),
            Map(), Label(Localizer.T("remote.mockCompanion"), 8.5, Secondary, FontWeight.SemiBold, Avalonia.Layout.HorizontalAlignment.Left), remote
        } };
        saveButton = Pill(Localizer.T("remote.mockSave"));
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        buttons.Children.Add(Pill(Localizer.T("remote.cancel")));
        var buttonTitle = Label(Localizer.T("remote.mockRemoteAccess"), 9, Brushes.White, FontWeight.SemiBold, Avalonia.Layout.HorizontalAlignment.Center);
        buttonTitle.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(buttonTitle, 1);
        buttons.Children.Add(buttonTitle);
        saveTouch = Touch();
        var save = new Panel { Children = { saveButton, saveTouch } };
        Grid.SetColumn(save, 2);
        buttons.Children.Add(save);
        // Starts empty and is filled by Update. Monospace and NoWrap keep the partly typed address
        // on one line with an even advance per character.
        fieldText = Label("", 8.5, Secondary, horizontal: Avalonia.Layout.HorizontalAlignment.Left);
        fieldText.FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
        fieldText.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        // The red border brush is set once here; Update shows it only by switching the thickness
        // between 0 and 1 while editing.
        field = new Border { Background = Field, CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 8), BorderBrush = Red, Child = fieldText };
        var inner = new StackPanel { Spacing = 9, Children = {
            new Border { Width = 28, Height = 3, CornerRadius = new CornerRadius(2), Background = Pressed, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
            buttons, field, Label(Localizer.T("remote.mockHint"), 7.5, Secondary, horizontal: Avalonia.Layout.HorizontalAlignment.Left)
        } };
        // With slide.Y at 314, the sheet's 32 px top margin places its top at 346, the frame
        // height, so it is fully below the screen.
        sheet = new Border { Background = Card, CornerRadius = new CornerRadius(16, 16, 0, 0), Padding = new Thickness(9, 6, 9, 10),
            Margin = new Thickness(0, 32, 0, 0), Child = inner, RenderTransform = slide };
        // A full-screen black layer that Update fades up to 0.55 opacity as the sheet opens.
        dim = new Border { Background = Brushes.Black, Opacity = 0 };
        // Panel children are drawn in order: the dim layer covers the companion page and status
        // bar, the sheet sits above the dim, and the home indicator stays on top.
        Child = new Panel { Children = { companion, StatusBar(), dim, sheet, HomeIndicator() } };
        timer.Tick += (_, _) => Update(clock.Elapsed.TotalSeconds % 7.2);
        // The still frame at 5.2 s shows the sheet open, the address fully typed, the field border
        // on, and no caret, because 5.2 × 2.5 = 13 is odd.
        AttachedToVisualTree += (_, _) => { if (!Motion.Enabled) Update(5.2); else { clock.Restart(); timer.Start(); } };
        // Stops ticking while the control is off screen.
        DetachedFromVisualTree += (_, _) => timer.Stop();
        // Sets a consistent first frame before the control is attached.
        Update(0);
    }

    /// <summary>
    /// The 7.2 s timeline runs as follows: row pressed 1.4–2; sheet rises 2–2.4; field editing
    /// 2.4–5.4; typing 2.6–5.0; Save pressed 5.4–6; value shows on from 6; sheet falls 6–6.4;
    /// closed until the wrap.
    /// </summary>
    private void Update(double t)
    {
        // Opening fraction from 0 to 1. For example, at t = 2.2 the step is 0.2 / 0.4 = 0.5, and
        // Ease gives 1 − 0.5³ = 0.875. Closing mirrors this as 1 − Ease.
        var open = t < 2 ? 0 : t < 2.4 ? Ease((t - 2) / .4) : t < 6 ? 1 : t < 6.4 ? 1 - Ease((t - 6) / .4) : 0;
        slide.Y = (1 - open) * 314;
        dim.Opacity = .55 * open;
        var pressed = t is >= 1.4 and < 2;
        remoteRow.Background = pressed ? Pressed : Brushes.Transparent;
        rowTouch.IsVisible = pressed;
        remoteValue.Text = Localizer.T(t < 6 ? "remote.mockOff" : "remote.mockOn") + " ›";
        // Characters typed so far, truncated by the cast. With a 20-character address at t = 3.8:
        // 1.2 / 2.4 × 20 = 10. Full length is reached at t = 5.0, and an empty address always
        // gives 0.
        var chars = (int)Math.Clamp((t - 2.6) / 2.4 * address.Length, 0, address.Length);
        var editing = t is >= 2.4 and < 5.4;
        // The sample address is a placeholder and appears only while the field is empty and not
        // being edited. The caret switches every 0.4 s, because t × 2.5 steps one whole number per
        // 0.4 s and odd steps hide it.
        fieldText.Text = (chars == 0 && !editing ? "100.101.102.103:47843" : address[..chars]) + (editing && (int)(t * 2.5) % 2 == 0 ? "|" : "");
        // Grey while the placeholder shows, white for typed text.
        fieldText.Foreground = chars == 0 && !editing ? Secondary : Brushes.White;
        field.BorderThickness = new Thickness(editing ? 1 : 0);
        var save = t is >= 5.4 and < 6;
        saveButton.Background = save ? Pressed : Field;
        ((TextBlock)saveButton.Child!).Foreground = chars == address.Length ? Brushes.White : Secondary;
        saveTouch.IsVisible = save;
    }

    /// <summary>
    /// Cubic ease-out on an input clamped to 0..1, so motion starts fast and slows into its end: 0
    /// → 0, 0.5 → 0.875, 1 → 1.
    /// </summary>
    private static double Ease(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    /// <summary>
    /// The two star columns share the leftover width equally, which keeps the island centred
    /// between the time and the battery.
    /// </summary>
    private static Control StatusBar()
    {
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(16, 9, 16, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        line.Children.Add(Label("9:41", 8.5, Brushes.White, FontWeight.SemiBold, Avalonia.Layout.HorizontalAlignment.Left));
        var island = new Border { Width = 46, Height = 14, CornerRadius = new CornerRadius(7), Background = Brushes.Black };
        Grid.SetColumn(island, 1);
        line.Children.Add(island);
        var battery = new Border { Width = 16, Height = 8, CornerRadius = new CornerRadius(2), BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new Border { Background = Brushes.White, Margin = new Thickness(1), CornerRadius = new CornerRadius(1) } };
        Grid.SetColumn(battery, 2);
        line.Children.Add(battery);
        return line;
    }

    /// <summary>
    /// Bottom bar, inset 6 px from the frame's lower edge.
    /// </summary>
    private static Control HomeIndicator() => new Border { Width = 54, Height = 3, CornerRadius = new CornerRadius(2), Background = Brushes.White, Opacity = .8,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) };

    /// <summary>
    /// Fixed-height map area: a diagonal gradient with a single pin centred on it.
    /// </summary>
    private static Control Map() => new Border { Height = 96, CornerRadius = new CornerRadius(11),
        Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#2B3A63"), 0), new GradientStop(Color.Parse("#1E2A4A"), 1) } },
        Child = new Ellipse { Width = 10, Height = 10, Fill = Red, Stroke = Brushes.White, StrokeThickness = 1.5,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center } };

    /// <summary>
    /// Hidden by default; Update shows it only during a press window.
    /// </summary>
    private static Ellipse Touch() => new() { Width = 16, Height = 16, Fill = new SolidColorBrush(Colors.White, .35), IsVisible = false,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

    private static Border Pill(string text) => new() { Background = Field, CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 3),
        Child = Label(text, 8, Secondary, FontWeight.SemiBold) };

    /// <summary>
    /// Default text helper. A null weight becomes Normal, and text wraps unless the caller turns
    /// wrapping off, as the field text does.
    /// </summary>
    private static TextBlock Label(string text, double font, IBrush color, FontWeight? weight = null, Avalonia.Layout.HorizontalAlignment horizontal = Avalonia.Layout.HorizontalAlignment.Left)
        => new() { Text = text, FontSize = font, Foreground = color, FontWeight = weight ?? FontWeight.Normal, HorizontalAlignment = horizontal, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
}
