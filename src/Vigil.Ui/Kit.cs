using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Vigil.Core;

namespace Vigil.Ui;

/// The theme and the small builders every page is made of. The brushes are the theme: switching it
/// recolours them in place, so nothing has to be rebuilt.
public static class Kit
{
    public static readonly SolidColorBrush Bg = new(), Fg = new(), Dim = new(), Faint = new(), Good = new(), Bad = new(), Watch = new(),
        Accent = new(), Blue = new(), Teal = new(), Grey = new(), Panel = new(), Panel2 = new(), Line = new();
    static readonly SolidColorBrush Entry = new();     // behind what is typed in: the resource "Input"

    /// For what draws itself, such as the charts.
    public static event Action? ThemeChanged;

    /// Set by the main window, so any page can open the editor, a monitor or an incident.
    public static Action<long>? EditMonitor, OpenMonitor, OpenIncident;

    static readonly (SolidColorBrush Brush, string Light, string Dark)[] Colors =
    [
        (Bg, "#F4F5F8", "#15171C"), (Fg, "#1B1F24", "#E8EAED"), (Dim, "#5B6470", "#A3ABB7"), (Faint, "#8C95A1", "#6F7885"),
        (Good, "#1F9D55", "#3FBF7F"), (Bad, "#D64545", "#F06565"), (Watch, "#D9822B", "#F0A04B"), (Accent, "#5C42D6", "#8B7BF0"),
        (Blue, "#3B82F6", "#60A5FA"), (Teal, "#14A38F", "#2DD4BF"), (Grey, "#9AA3AE", "#6B7480"), (Panel, "#FFFFFF", "#1E2128"),
        (Panel2, "#EEF0F4", "#272B33"), (Line, "#DDE1E7", "#343A44"), (Entry, "#FFFFFF", "#15171C"),
    ];

    /// "system" follows Windows' app theme; "light" and "dark" are what they say.
    public static void ApplyTheme(string theme)
    {
        var dark = theme == "dark" || (theme != "light" && !WindowsUsesLight());
        foreach (var (brush, light, night) in Colors) brush.Color = (Color)ColorConverter.ConvertFromString(dark ? night : light);
        var res = Application.Current.Resources;
        res["Input"] = Entry; res["Fg"] = Fg; res["Line"] = Line;
        ThemeChanged?.Invoke();
    }

    static bool WindowsUsesLight()
    {
        try { return Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")?.GetValue("AppsUseLightTheme") is not 0; }
        catch { return true; }
    }

    public static SolidColorBrush Alpha(SolidColorBrush b, byte alpha) => new(Color.FromArgb(alpha, b.Color.R, b.Color.G, b.Color.B));

    /// The dot's colour and the word for where a monitor stands.
    public static (SolidColorBrush, string) Look(Mon m, MState? s, LiveData d)
    {
        if (m.Paused) return (Grey, "Paused");
        if (!d.Checking) return (Grey, "Not checking");
        if (!d.Online && !Net.IsLocal(m)) return (Grey, "Not checked: this PC is offline");
        var maint = d.Maint.Any(w => (w.MonitorId == 0 || w.MonitorId == m.Id) && d.Now >= w.Start && d.Now < w.End);
        return s?.Status switch
        {
            MState.Down when maint => (Blue, "Down (maintenance)"),
            MState.Down => (Bad, "Down"),
            MState.Unhealthy => (Watch, "Slow"),
            MState.Up => (Good, "Up"),
            _ => (Grey, "Waiting for the first check"),
        };
    }

    public static SolidColorBrush UptimeColor(double pct) =>
        double.IsNaN(pct) ? Faint : pct >= 99.9 ? Good : pct >= 99 ? Watch : Bad;

    // ---- builders -----------------------------------------------------------------------------

    public static TextBlock T(string text, double size, Brush? color = null, bool bold = false, bool wrap = false) => new()
    {
        Text = text, FontSize = size, Foreground = color ?? Fg, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center,
    };

    public static TextBlock Caption(string text) => T(text.ToUpperInvariant(), 11.5, Dim, true);

    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        foreach (var k in kids)
        {
            if (s.Children.Count > 0 && k is FrameworkElement f) f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
            s.Children.Add(k);
        }
        return s;
    }

    /// Side by side, lined up at the bottom so fields with labels sit level with buttons.
    public static StackPanel Line2(params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f) { f.VerticalAlignment = VerticalAlignment.Bottom; if (s.Children.Count > 0) f.Margin = new Thickness(12, f.Margin.Top, 0, f.Margin.Bottom); }
            s.Children.Add(k);
        }
        return s;
    }

    /// The first item on the left, the second filling the middle (usually a note), the rest on the right.
    /// Text that wraps shares the room instead of taking all of it.
    public static Grid Bar(params UIElement[] kids)
    {
        var g = new Grid();
        for (var i = 0; i < kids.Length; i++)
        {
            var share = i == 1 || kids[i] is TextBlock { TextWrapping: TextWrapping.Wrap };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = share ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            if (kids[i] is FrameworkElement f) { f.VerticalAlignment = VerticalAlignment.Center; f.Margin = new Thickness(i == 0 ? 0 : 10, 0, 0, 0); }
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    public static Border Card(UIElement child, double padding = 20) => new()
    {
        Child = child, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(padding),
    };

    public static Border Titled(string title, UIElement child) => Titled(Caption(title), child);

    public static Border Titled(TextBlock caption, UIElement child) => Card(Stack(14, caption, child));

    /// Figures in a row, each on its own tile.
    public static UniformGrid Tiles(params Stat[] stats)
    {
        var g = new UniformGrid { Rows = 1 };
        foreach (var s in stats)
        {
            var tile = Card(s, 16);
            tile.Margin = new Thickness(g.Children.Count == 0 ? 0 : 6, 0, 6, 0);
            g.Children.Add(tile);
        }
        return g;
    }

    /// Hides a page's tile or card, or shows it again.
    public static void SetHidden(this DependencyObject e, bool hidden)
    {
        if (e is UIElement u) u.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
    }

    public static StackPanel Field(string label, UIElement input, string? hint = null)
    {
        var s = new StackPanel();
        s.Children.Add(T(label, 12, Dim));
        if (input is FrameworkElement f) f.Margin = new Thickness(0, 4, 0, 0);
        s.Children.Add(input);
        if (hint != null) { var h = T(hint, 11.5, Faint, wrap: true); h.Margin = new Thickness(0, 4, 0, 0); s.Children.Add(h); }
        return s;
    }

    public static TextBox Input(double width, string text = "")
    {
        var box = new TextBox { Width = width, Text = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 5, 6, 5), FontSize = 13, BorderThickness = new Thickness(1) };
        box.SetResourceReference(Control.BackgroundProperty, "Input");
        box.SetResourceReference(Control.ForegroundProperty, "Fg");
        box.SetResourceReference(Control.BorderBrushProperty, "Line");
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Fg");
        return box;
    }

    public static TextBox Multi(double height)
    {
        var box = Input(double.NaN);
        box.Height = height;
        box.AcceptsReturn = true;
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.FontFamily = new FontFamily("Consolas");
        return box;
    }

    public static CheckBox Check(string text) => new() { Content = T(text, 13), Foreground = Fg, VerticalContentAlignment = VerticalAlignment.Center };

    public static Button Btn(string text, Action click, bool secondary = false)
    {
        var b = new Button
        {
            Content = text, FontSize = 13, Padding = new Thickness(14, 6, 14, 6), Cursor = Cursors.Hand, BorderThickness = new Thickness(1),
            Background = secondary ? Panel2 : Accent, Foreground = secondary ? Fg : Brushes.White, BorderBrush = secondary ? Line : Accent,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        b.Click += (_, _) => click();
        return b;
    }

    public static TextBlock Link(string text, Action click, double size = 12.5)
    {
        var t = T(text, size, Accent);
        t.Cursor = Cursors.Hand;
        t.HorizontalAlignment = HorizontalAlignment.Left;
        t.MouseLeftButtonUp += (_, _) => click();
        return t;
    }

    /// A row of choices, one of them picked.
    public static StackPanel Pills((string Label, int Value)[] options, int selected, Action<int> picked)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (label, value) in options)
        {
            var pill = new Border { Tag = value, CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand, Child = T(label, 12.5) };
            pill.MouseLeftButtonUp += (_, _) => { SetPill(s, value); picked(value); };
            s.Children.Add(pill);
        }
        SetPill(s, selected);
        return s;
    }

    public static void SetPill(StackPanel pills, int value)
    {
        foreach (var pill in pills.Children.OfType<Border>())
        {
            var on = (int)pill.Tag == value;
            pill.Background = on ? Accent : Panel2;
            ((TextBlock)pill.Child).Foreground = on ? Brushes.White : Fg;
        }
    }

    /// Label and value, a line each; a value left empty leaves its line out.
    public static Table Facts(params string[][] rows)
    {
        var t = new Table(("", 1, false), ("", 4, false));
        t.SetRows(rows.Where(r => r[1] != "").ToList(), (_, c) => c == 0 ? Dim : Fg, wrap: true);
        return t;
    }

    /// A panel that opens over a list: a title, a way to close it, and what it shows.
    public static Border Detail(string title, Action close, params UIElement[] body)
    {
        var head = Bar(T(title, 16, bold: true, wrap: true), new Border(), Link("Close", close));
        head.ColumnDefinitions[1].Width = GridLength.Auto;
        var card = Card(Stack(14, [head, .. body]));
        card.BorderBrush = Accent;
        return card;
    }

    public static Ellipse Dot(Brush color, double size = 10) => new() { Width = size, Height = size, Fill = color, VerticalAlignment = VerticalAlignment.Center };

    public static void Reveal(FrameworkElement e) => e.Dispatcher.BeginInvoke(() => e.BringIntoView());

    /// A one-line answer under what was done: good news in green, a problem in red.
    public static void Say(TextBlock note, string text, bool bad = false)
    {
        note.Text = text;
        note.Foreground = bad ? Bad : Good;
    }

    /// Asks where to save, writes the file, and says what was written or why it was not.
    public static void Save(TextBlock note, string name, string ext, string kind, Func<string, string> write)
    {
        var dlg = new SaveFileDialog { FileName = name + "." + ext, Filter = $"{kind} (*.{ext})|*.{ext}", DefaultExt = "." + ext };
        if (dlg.ShowDialog() != true) return;
        try { Say(note, write(dlg.FileName)); }
        catch (Exception ex) { Say(note, "Could not save: " + ex.Message, true); }
    }

    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    }
}

/// A figure on a tile: a label, the value, a small line under it, and a colour when it matters.
public sealed class Stat : StackPanel
{
    readonly TextBlock _value, _sub = Kit.T("", 11.5, Kit.Faint);

    public Stat(string label, double size = 20)
    {
        _value = Kit.T("–", size, bold: true);
        Children.Add(Kit.T(label, 12, Kit.Dim));
        Children.Add(_value);
        Children.Add(_sub);
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        _sub.Visibility = sub == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
