/*
 * Drives the settings and licences windows headless. Choices made in the window must reach
 * settings.json and the Run entry at once, and a refused registry write flips the sign-in switch
 * back. The support mail is captured through a shell-open script put on PATH. The notices page's
 * markdown subset is checked block by block.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;
using ZalreBex.Desktop.Views;
using ZalreBex.Desktop.Views.Settings;

namespace ZalreBex.Desktop.Tests;

[Collection(ProcessStateCollection.Name)]
public class SettingsWindowTests
{
    /// <summary>
    /// A fresh window per test, over a backend that is never started; both callbacks do nothing.
    /// </summary>
    private static SettingsWindow Window() => new(new BackendHost(new DeviceSupportRuntime()), () => { }, () => { });

    private static T Find<T>(ILogical root, Func<T, bool>? match = null) where T : class =>
        root.GetLogicalDescendants().OfType<T>().First(match ?? (_ => true));

    [AvaloniaFact]
    public void LanguageAndUpdateChoicesAreSavedFromTheWindow()
    {
        var shared = AppSettings.Shared;
        // Copy-constructed before any change, so Restore can put every setting back.
        var saved = new AppSettings(shared);
        try
        {
            var window = Window();
            var picker = Find<ComboBox>(window);
            var note = Find<TextBlock>(window, t => t.Text == Localizer.T("settings.languageDetail"));
            // Item 0 is the system default, so index i picks SupportedLanguages.All[i - 1]: index
            // 2 gives All[1].
            Assert.Equal(Localizer.T("settings.systemDefault"), picker.Items[0]);
            Assert.False(note.IsVisible);

            picker.SelectedIndex = 2;
            // The second switch is automatic update checks; the first is open at sign-in.
            window.GetLogicalDescendants().OfType<ToggleSwitch>().ElementAt(1).IsChecked = false;

            // Read from disk with no Save call, so the window must save on each change.
            var file = JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(AppInfo.DataDirectory, "settings.json")),
                AppSettingsJson.Default.AppSettings)!;
            Assert.Equal(SupportedLanguages.All[1], file.DisplayLanguage);
            Assert.False(file.AutomaticallyCheckForUpdates);
            Assert.True(note.IsVisible);
        }
        finally
        {
            SettingsTests.Restore(shared, saved);
        }
    }

    [AvaloniaFact]
    public void OpenAtLoginSwitchWritesTheRunEntryAndFlipsBackWhenRefused()
    {
        var window = Window();
        var toggle = Find<ToggleSwitch>(window);
        var failed = Find<TextBlock>(window, t => t.Text == Localizer.T("startup.failed"));
        Assert.False(toggle.IsChecked);

        toggle.IsChecked = true;
        Assert.True(Installation.OpensAtSignIn);
        toggle.IsChecked = false;
        Assert.False(Installation.OpensAtSignIn);

        // The stand-in registry refuses writes while its file is read-only.
        var hive = TestData.UserHive;
        // A read-only hive makes the Run write fail; the switch must return to off and show the
        // failure text.
        File.SetAttributes(hive, FileAttributes.ReadOnly);
        try
        {
            toggle.IsChecked = true;
            Assert.False(toggle.IsChecked);
            Assert.True(failed.IsVisible);
            Assert.False(Installation.OpensAtSignIn);
        }
        finally
        {
            File.SetAttributes(hive, FileAttributes.Normal);
        }
    }

    [Fact]
    public async Task SupportMailHoldsTheDiagnosticsAndTheNewestLogLinesThatFit()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var opened = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "opened.txt");
        // Walks up from the test binaries to the folder holding stubs; the ':' separator assumes a
        // Unix PATH.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        // The shell-open stand-in records the link instead of opening a mail program.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + ":" + path);
        try
        {
            using var backend = new BackendHost(new DeviceSupportRuntime());
            // Sixty lines of about 50 characters each, far more than the mail link can hold.
            for (var i = 0; i < 60; i++) DiagnosticLog.Append($"filler {i}: " + new string('x', 40));
            // Deleted so the wait below sees only this run's link.
            File.Delete(opened);

            await SupportEmail.ComposeAsync(null!, entries => SupportDiagnostics.Capture(backend, entries,
                new SetupDiagnostics("Preparing", null, false, "download failed")));
            // The script's trailing newline marks a finished write; the test waits up to 100 times
            // for 50 ms each.
            for (var wait = 0; wait < 100 && !(File.Exists(opened) && File.ReadAllText(opened).EndsWith('\n')); wait++)
                await Task.Delay(50);

            var link = File.ReadAllText(opened).Trim();
            // Filled with log lines up to the limit: one more line would not have fitted.
            Assert.InRange(link.Length, 1850, 2000);
            Assert.StartsWith("mailto:support@zalrebex.example?subject=", link);
            // "&body=" is six characters long, so the body starts right after it.
            var body = Uri.UnescapeDataString(link[(link.IndexOf("&body=") + 6)..]);
            Assert.Contains($"(build {AppInfo.Build})", body);
            Assert.Contains("\r\nOS: ", body);
            Assert.Contains("\r\nFailure: none\r\n", body);
            Assert.Contains("\r\nPhase: Preparing\r\n", body);
            Assert.Contains("filler 59: ", body);
            // The oldest lines are dropped first: the newest survive and the oldest do not.
            Assert.DoesNotContain("filler 0: ", body);
            // Every line break in the body is CRLF.
            Assert.DoesNotContain('\n', body.Replace("\r\n", ""));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public void LicencesWindowShowsTheNoticesAndEachLicenceText()
    {
        var window = new LicensesWindow();
        // Comparing with GetType skips derived controls such as buttons and finds the plain
        // content host.
        var page = Find<ContentControl>(window, c => c.GetType() == typeof(ContentControl));
        Assert.IsType<StackPanel>(page.Content);
        var licences = window.GetLogicalDescendants().OfType<Button>().Where(b => b.Content is string s && s.Contains("GPL")).ToList();
        Assert.Equal(3, licences.Count);
        foreach (var button in licences)
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Each licence button replaces the notices with a selectable text of that licence.
            Assert.Contains("GNU", Assert.IsType<SelectableTextBlock>(page.Content).Text);
        }
    }

    [AvaloniaFact]
    public void NoticesRenderTheMarkdownSubsetAsText()
    {
        var page = (StackPanel)LicensesWindow.Render("""
            # Notices
            Intro **bold** and `code`,
            continued.


            ## Table
            | Name | Licence |
            | --- | :-: |
            | [Lib](https://lib.example) | [MIT](#mit) |
            - first bullet
              wraps on
            - second
            """);
        // Headings become size 18 and 14. Paragraph lines join with spaces and lose their bold and
        // code marks. Table cells join with a middle dot and the separator row is dropped.
        // Absolute links keep their URL in brackets, while #mit shows only its text. Wrapped
        // bullet lines join behind the bullet.
        Assert.Equal(
            [("Notices", 18.0), ("Intro bold and code, continued.", 12.0), ("Table", 14.0), ("Name  ·  Licence", 11.0),
             ("Lib (https://lib.example)  ·  MIT", 11.0), ("•  first bullet wraps on", 12.0), ("•  second", 12.0)],
            page.Children.Cast<SelectableTextBlock>().Select(b => (b.Text, b.FontSize)).ToArray());
    }
}
