/*
 * Shows the third-party notices and the licence texts, each read from a resource embedded in the
 * assembly, in one scrollable page above a row of buttons. The notices button, and one button for
 * each name in LicenseNames, replace the page content. A resource that cannot be found shows a
 * muted message instead. Render converts the notices line by line: plain lines are grouped into
 * paragraphs, while headings, bullets and table rows become separate text blocks. Inline strips
 * emphasis, code marks and link syntax from each piece of text.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Views;

/// <summary>The open-source notices and licence texts, read from the embedded resources.</summary>
internal sealed partial class LicensesWindow : Window
{
    /// <summary>
    /// Each name gets its own button and maps to the resource Backend/licenses/{name}.txt.
    /// </summary>
    static readonly string[] LicenseNames = ["GPL-3.0", "LGPL-3.0", "LGPL-2.1"];
    readonly ContentControl page = new();

    public LicensesWindow()
    {
        Title = Localizer.T("help.licensesTitle");
        Width = 760;
        Height = 640;
        MinWidth = 480;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, sans-serif");
        Icon = AppAssets.AppIcon;
        WindowEffects.Apply(this);

        var buttons = Components.Row(Components.Button(Localizer.T("help.licensesTitle"), ShowNotices));
        foreach (string name in LicenseNames)
        {
            buttons.Children.Add(Components.Button(Localizer.F("help.openLicense", name), () => ShowLicense(name)));
        }
        var close = Components.Button(Localizer.T("help.close"), Close);
        // Being both default and cancel lets either Enter or Escape close the window.
        close.IsDefault = true;
        close.IsCancel = true;

        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16, 12),
            Children =
            {
                new ScrollViewer { Content = buttons, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            },
        };
        Grid.SetColumn(close, 1);
        head.Children.Add(close);

        var divider = Components.Divider(0);
        // The page scroller sits in row 0 and takes all spare height, with the divider and the
        // button bar below it.
        Grid.SetRow(divider, 1);
        Grid.SetRow(head, 2);
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            Children =
            {
                new ScrollViewer { Content = page, Padding = new Thickness(24, 20) },
                divider,
                head,
            },
        };

        // The notices are shown first when the window opens.
        ShowNotices();
    }

    /// <summary>One of the notice documents embedded from Backend/.</summary>
    static string? Embedded(string name)
    {
        using Stream? stream = typeof(LicensesWindow).Assembly.GetManifestResourceStream(name);
        // GetManifestResourceStream returns null when no resource has exactly this manifest name,
        // and that null becomes the Missing view.
        return stream is null ? null : new StreamReader(stream).ReadToEnd();
    }

    void ShowNotices()
    {
        page.Content = Embedded("Backend/THIRD_PARTY_NOTICES.md") is { } text ? Render(text) : Missing();
    }

    void ShowLicense(string name)
    {
        string? text = Embedded($"Backend/licenses/{name}.txt");
        page.Content = text is null
            ? Missing()
            : new SelectableTextBlock
            {
                Text = text,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            };
    }

    static Control Missing() => Components.Text(Localizer.T("help.licensesMissing"), 12, Components.Muted);

    /// <summary>
    /// The notices are written in a small markdown subset: headings, paragraphs,
    /// bullets and tables. They are rendered as text; nothing is a link or a button.
    /// </summary>
    internal static Control Render(string markdown)
    {
        var stack = new StackPanel { Spacing = 8 };
        var paragraph = new List<string>();
        // Joins the collected lines with spaces into one wrapped block. It runs before every
        // heading, table row and bullet and on every blank line, so each of these ends the current
        // paragraph.
        void Flush()
        {
            if (paragraph.Count == 0)
            {
                return;
            }
            stack.Children.Add(Selectable(string.Join(" ", paragraph), 12));
            paragraph.Clear();
        }
        // Carriage returns are removed so that CRLF and LF text split into the same lines.
        foreach (string raw in markdown.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                Flush();
            }
            else if (line.StartsWith('#'))
            {
                Flush();
                SelectableTextBlock title = Selectable(Inline(line.TrimStart('#').Trim()),
                    line.StartsWith("##") ? 14 : 18);
                title.FontWeight = FontWeight.SemiBold;
                title.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(title);
            }
            else if (line.StartsWith('|'))
            {
                Flush();
                // "| Name | Licence |" loses its outer pipes, splits into "Name" and "Licence",
                // and is shown as "Name  ·  Licence".
                string[] cells = line.Trim('|').Split('|').Select(cell => Inline(cell.Trim())).ToArray();
                // The alignment row of a table carries no information here.
                if (!cells.All(cell => cell.Trim('-', ':').Length == 0))
                {
                    SelectableTextBlock row = Selectable(string.Join("  ·  ", cells), 11);
                    row.Foreground = Components.Muted;
                    stack.Children.Add(row);
                }
            }
            else if (line.StartsWith("- "))
            {
                Flush();
                // A bullet closes the previous paragraph and starts a new one, so following
                // non-blank lines are joined onto the bullet text.
                paragraph.Add("•  " + Inline(line[2..]));
            }
            else
            {
                paragraph.Add(Inline(line));
            }
        }
        Flush();
        return stack;
    }

    static SelectableTextBlock Selectable(string text, double size) =>
        new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };

    /// <summary>Drops the markdown emphasis and link syntax, showing the label and, for web links, the address.</summary>
    static string Inline(string text)
    {
        // Bold markers and backticks are removed before links are matched. A target starting with
        // "http" is kept in parentheses after the label, while any other target, such as
        // "[text](notes.md)", leaves only "text".
        return MarkdownLink().Replace(text.Replace("**", "").Replace("`", ""),
                                      match => match.Groups[2].Value.StartsWith("http")
                                          ? $"{match.Groups[1].Value} ({match.Groups[2].Value})"
                                          : match.Groups[1].Value);
    }

    /// <summary>
    /// Group 1 is the label, up to the first closing bracket. Group 2 is the target, up to the
    /// first closing parenthesis, so a target that itself contains ")" is cut short.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]+)\]\(([^)]+)\)")]
    private static partial Regex MarkdownLink();
}
