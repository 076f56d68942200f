using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Vigil.Core;
using Vigil.Ui;

namespace Vigil;

/// The dashboard's window: the pages in a side bar, a monitor's page and the editor, and the lock
/// screen in place of all of them while the licence does not allow running. Closing it only hides
/// it to the tray, unless the app is quitting.
public sealed class MainWindow : Window
{
    /// <summary>
    /// Keyed by each page's Title, so two pages with the same title make ToDictionary throw, and
    /// the title is also the key Go takes.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages;
    readonly Dictionary<string, Border> _nav = [];
    readonly MonitorPage _monitor = new();
    readonly EditorPage _editor = new();
    readonly ContentControl _host = new();
    readonly TextBlock _title = Kit.T("", 22, bold: true);
    readonly ScrollViewer _scroll;
    readonly Grid _shell = new();
    readonly LockScreen _lock = new();
    readonly TextBlock _alarmText = Kit.T("", 13.5, bold: true, wrap: true);
    readonly Border _alarm;
    /// <summary>
    /// Set by Go(_home) in the constructor before Lock can call Show(_page).
    /// </summary>
    PageBase _page = null!;
    /// <summary>
    /// Only side bar pages become home; the monitor page and the editor go back to it.
    /// </summary>
    string _home = "Overview";
    /// <summary>
    /// The latest reading, replayed into a page as it is shown so it need not wait for the next
    /// one.
    /// </summary>
    LiveData? _last;

    public bool Quitting { get; set; }

    /// The pages of the side bar, by the key Go takes.
    public IEnumerable<string> PageKeys => _pages.Keys;

    public MainWindow()
    {
        Title = "Vigil";
        Width = 1264; Height = 801; MinWidth = 960; MinHeight = 600;
        Background = Kit.Bg;
        _pages = new PageBase[] { new OverviewPage(), new IncidentsPage(), new ReportsPage(), new AlertsPage(), new MaintenancePage(), new SettingsPage(), new LicencePage() }
            .ToDictionary(p => p.Title);

        var brand = Kit.Line2(Logo(30), Kit.T("Vigil", 19, bold: true));
        brand.Margin = new Thickness(6, 0, 0, 22);
        var side = new StackPanel { Margin = new Thickness(14, 22, 14, 22) };
        side.Children.Add(brand);
        foreach (var key in _pages.Keys)
        {
            var item = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 2),
                Cursor = System.Windows.Input.Cursors.Hand, Child = Kit.T(key, 13.5) };
            // The loop variable is fresh on each pass, so each item opens its own page.
            item.MouseLeftButtonUp += (_, _) => Go(key);
            _nav[key] = item;
            side.Children.Add(item);
        }

        _alarm = Kit.Card(Kit.Bar(Kit.Dot(Kit.Bad), _alarmText, Kit.Btn("Acknowledge alarm", App.Acknowledge)), 14);
        _alarm.BorderBrush = Kit.Bad;
        _alarm.SetHidden(true);
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 22, 28, 28), Content = Kit.Stack(16, _title, _alarm, _host) };
        _shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        _shell.ColumnDefinitions.Add(new ColumnDefinition());
        _shell.Children.Add(new Border { Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = side });
        Grid.SetColumn(_scroll, 1);
        _shell.Children.Add(_scroll);

        _monitor.Back = () => Go(_home);
        Kit.OpenMonitor = OpenMonitor;
        Kit.OpenIncident = OpenIncident;
        Kit.EditMonitor = EditMonitor;
        // Queued through the dispatcher, so Lock runs on the window's thread whichever thread
        // raises Changed.
        Licensing.Changed += () => Dispatcher.BeginInvoke(Lock);

        // Go must come before Lock, which may show _page.
        Go(_home);
        Lock();
    }

    /// The lock screen while the licence does not allow running, the pages again once it does.
    void Lock()
    {
        if (!Licensing.Full) { _lock.Render(); Content = _lock; }
        else if (Content != _shell) { Content = _shell; Show(_page); }
    }

    void Show(PageBase page)
    {
        _page = page;
        _host.Content = page;
        foreach (var (key, item) in _nav)
        {
            // The monitor page and the editor match no key, so no side bar item is highlighted for
            // them.
            var on = _pages[key] == page;
            item.Background = on ? Kit.Panel2 : Brushes.Transparent;
            ((TextBlock)item.Child).FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        page.Shown();
        if (_last != null) page.Update(_last);
        _title.Text = page.Title;
        _scroll.ScrollToTop();
    }

    public void Go(string key)
    {
        if (!_pages.TryGetValue(key, out var page)) return;
        // An unknown key leaves both home and the page on show as they were.
        _home = key;
        Show(page);
    }

    public void OpenMonitor(long id)
    {
        // When Load returns false the current page stays.
        if (_monitor.Load(id)) Show(_monitor);
    }

    public void OpenIncident(long id)
    {
        Go("Incidents");
        ((IncidentsPage)_pages["Incidents"]).Focus(id);
    }

    /// The editor for a monitor, or for a new one with 0; it goes back to where it was opened from.
    void EditMonitor(long id)
    {
        // Chosen at opening time: from a monitor's page it goes back to that monitor, from
        // anywhere else to home.
        _editor.Back = _page == _monitor ? () => OpenMonitor(id) : () => Go(_home);
        _editor.Load(id);
        Show(_editor);
    }

    /// A fresh reading, for the page on show, and the alarm's strip while it sounds.
    public void OnData(LiveData d)
    {
        _last = d;
        // The strip is kept current even behind the lock screen, so it is right the moment the
        // pages return.
        _alarm.SetHidden(d.Sounding.Count == 0);
        // A monitor that is no longer listed is named by the alert's title; Distinct names a
        // monitor once however many of its alarms sound.
        _alarmText.Text = "Alarm sounding for " + string.Join(", ", d.Sounding.Select(a => d.Monitors.FirstOrDefault(m => m.Id == a.MonitorId)?.Name ?? a.Title).Distinct());
        if (Content != _shell) return;
        _page.Update(d);
        // Re-read, as a page's title can change with the data.
        _title.Text = _page.Title;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The window is only hidden, so the app and its tray stay running.
        if (!Quitting) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    /// The mark: a pulse line on the accent colour.
    public static FrameworkElement Logo(double size)
    {
        var pulse = new Polyline
        {
            Stroke = Brushes.White, StrokeThickness = size / 13, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Points = new PointCollection(new[] { (.17, .55), (.37, .55), (.46, .28), (.57, .76), (.66, .48), (.83, .48) }.Select(p => new Point(p.Item1 * size, p.Item2 * size))),
        };
        // At size 30 the corners round by about 6.7.
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 4.5), Background = Kit.Accent, Child = new Canvas { Children = { pulse } } };
    }
}
