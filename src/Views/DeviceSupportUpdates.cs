/*
 * Shows a pending device-support update in two ways: an inline notice inside the window, and a
 * standalone topmost prompt that asks the user what to do. The notice is built once and starts
 * hidden. Refresh must be called to sync its visibility and text with backend.Runtime, and its
 * button calls backend.UpdateDeviceSupportAsync. The prompt's AskAsync opens a window and returns
 * a task that completes when the window closes, carrying the clicked choice or a fallback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Views;

internal sealed class DeviceSupportUpdateNotice
{
    readonly BackendHost backend;
    readonly TextBlock message, reason;
    readonly Button action;
    public Border View { get; }
    public DeviceSupportUpdateNotice(BackendHost backend)
    {
        this.backend = backend;
        message = Components.Text("", 11);
        reason = Components.Text("", 11, Components.Muted);
        message.TextWrapping = reason.TextWrapping = TextWrapping.Wrap;
        // The button label starts empty and only gets its text in Refresh.
        action = Components.Button("", () => backend.UpdateDeviceSupportAsync());
        action.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        var textStack = new StackPanel { Spacing = 4 };
        textStack.Children.Add(message); textStack.Children.Add(reason); textStack.Children.Add(action);
        var grid = new Grid { ColumnDefinitions = new("18,*"), ColumnSpacing = 9 };
        var icon = Components.Icon("Warning", 14, Components.Orange); icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        grid.Children.Add(icon); Grid.SetColumn(textStack, 1); grid.Children.Add(textStack);
        // Starts hidden; nothing shows until Refresh finds an update pending.
        View = new Border { Background = Brush.Parse("#1C808080"), CornerRadius = new(9), Padding = new(11, 8), Margin = new(12, 0), Child = grid, IsVisible = false };
    }
    public void Refresh()
    {
        var rt = backend.Runtime;
        // Visible only when support is Ready, an update is pending and no update is running, so
        // the notice disappears for the length of an update.
        View.IsVisible = rt.State == DeviceSupportState.Ready && rt.UpdatePending && !backend.IsUpdatingDeviceSupport;
        if (!View.IsVisible) return;
        // A non-null LastUpdateError switches to failed mode: a different message, the error text
        // shown underneath, and a "try again" label on the same button.
        bool failed = rt.LastUpdateError != null;
        message.Text = failed ? Localizer.F("runtime.updateFailedNotice", "ZalreBex Companion") : Localizer.T("runtime.updatePostponedNotice");
        reason.Text = rt.LastUpdateError ?? "";
        reason.IsVisible = failed;
        action.Content = Localizer.T(failed ? "setup.tryAgain" : "runtime.updateNow");
        // The accessible name is reset on every refresh because the button text changes between
        // the two modes.
        Avalonia.Automation.AutomationProperties.SetName(action, action.Content as string);
    }
}

internal sealed class DeviceSupportUpdatePrompt : Window
{
    /// <summary>
    /// Private, so windows are only created through AskAsync.
    /// </summary>
    DeviceSupportUpdatePrompt(bool allowLater)
    {
        Title = "ZalreBex Companion"; Icon = AppAssets.AppIcon; Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Topmost = true;
        FontFamily = new("Segoe UI Variable Text, Segoe UI, sans-serif"); WindowEffects.Apply(this);
        var title = Components.Medium(Localizer.T("runtime.updatePromptTitle")); var body = Components.Text(Localizer.T(allowLater ? "runtime.updatePromptMessage" : "runtime.updatePromptRequired")); body.TextWrapping = TextWrapping.Wrap;
        var update = Components.Prominent(Localizer.T("runtime.updateNow"), () => Choose(DeviceSupportUpdateChoice.Update)); update.IsDefault = true;
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new(0, 8, 0, 0) };
        buttons.Children.Add(Components.Button(Localizer.T("menu.quit"), () => Choose(DeviceSupportUpdateChoice.Quit)));
        // Without allowLater only Quit and Update are offered.
        if (allowLater) buttons.Children.Add(Components.Button(Localizer.T("runtime.later"), () => Choose(DeviceSupportUpdateChoice.Later)));
        buttons.Children.Add(update);
        var stack = new StackPanel { Spacing = 8 }; stack.Children.Add(title); stack.Children.Add(body); stack.Children.Add(buttons);
        var icon = new Image { Source = AppAssets.AppIconImage, Width = 64, Height = 64, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        var grid = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 18, Margin = new(20) }; grid.Children.Add(icon); Grid.SetColumn(stack, 1); grid.Children.Add(stack);
        Content = grid;
    }
    /// <summary>
    /// Stays null when the window is closed by anything other than a button.
    /// </summary>
    DeviceSupportUpdateChoice? choice;
    void Choose(DeviceSupportUpdateChoice value) { choice = value; Close(); }
    public static System.Threading.Tasks.Task<DeviceSupportUpdateChoice> AskAsync(bool allowLater, System.Threading.CancellationToken close)
    {
        var prompt = new DeviceSupportUpdatePrompt(allowLater);
        var answer = new System.Threading.Tasks.TaskCompletionSource<DeviceSupportUpdateChoice>();
        // Closed fires for button clicks and other closes alike. A close with no choice resolves
        // to Later when postponing is allowed and to Quit otherwise.
        prompt.Closed += (_, _) => answer.TrySetResult(prompt.choice ?? (allowLater ? DeviceSupportUpdateChoice.Later : DeviceSupportUpdateChoice.Quit));
        // The token callback may run off the UI thread, so Close is posted to the dispatcher. The
        // task still completes through Closed, using the fallback choice.
        close.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(prompt.Close));
        prompt.Show(); prompt.Activate();
        return answer.Task;
    }
}
