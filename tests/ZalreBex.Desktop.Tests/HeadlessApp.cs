/*
 * The assembly attribute makes Avalonia's headless xunit runner build HeadlessApp, which uses the
 * headless platform and the Fluent theme, so AvaloniaFact tests can create windows without a
 * display.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZalreBex.Desktop.Tests.HeadlessApp))]

namespace ZalreBex.Desktop.Tests;

/// <summary>Window tests run the program's views on Avalonia's headless platform.</summary>
public sealed class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
