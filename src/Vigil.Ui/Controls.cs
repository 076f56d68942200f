/*
 * Two styled WPF controls. Picker shows the label of its current Value in a bordered box; a click
 * opens a popup listing the entries given to SetOptions, and choosing one closes the popup, calls
 * Select and raises Picked. Table is a grid of proportional columns whose SetRows clears and
 * rebuilds every child on each call: row 0 holds the headings, then come either an empty-message
 * row or one grid row per data row. Clickable rows get a transparent hover border behind their
 * cells.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Vigil.Ui;

/// <summary>
/// A box that lists things to pick from in a popup styled like the rest of the app.
/// </summary>
public sealed class Picker : Border
{
    /// <summary>
    /// Only Select changes this, and it does not check that the value is among the options.
    /// </summary>
    public long Value { get; private set; }
    public event Action<long>? Picked;

    private readonly TextBlock _text = Kit.T("", 13);
    private readonly Popup _popup = new()
    {
        StaysOpen = false,
        AllowsTransparency = true,
        Placement = PlacementMode.Bottom,
        VerticalOffset = 4,
    };
    private readonly StackPanel _list = new();
    private List<(string label, long value)> _options = new();

    public Picker(double width = 220)
    {
        Width = width;
        HorizontalAlignment = HorizontalAlignment.Left;
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new(1);
        CornerRadius = new(6);
        Padding = new(10, 6, 8, 6);
        Cursor = Cursors.Hand;

        // The caret is docked right before the label is added, so the label fills the remaining
        // width.
        var caret = new TextBlock { Text = "\uE70D", FontFamily = new("Segoe MDL2 Assets"), FontSize = 10,
            Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center };
        var row = new DockPanel();
        DockPanel.SetDock(caret, Dock.Right);
        row.Children.Add(caret);
        row.Children.Add(_text);
        Child = row;

        // With Bottom placement and VerticalOffset 4, the popup opens 4 px below this box.
        // StaysOpen false closes it on an outside click.
        _popup.PlacementTarget = this;
        _popup.Child = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(4),
            MinWidth = width,
            Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
        };

        MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
    }

    /// <summary>Choices and the one to show first, preserving Value if it is among them.</summary>
    public void SetOptions(IEnumerable<(string label, long value)> options, long? select = null)
    {
        _options = options.ToList();
        _list.Children.Clear();
        foreach (var (label, value) in _options)
        {
            var item = new Border { Padding = new(10, 6, 10, 6), CornerRadius = new(4), Background = Brushes.Transparent, Child = Kit.T(label, 13) };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Handled stops the click from bubbling to the box, which would reopen the popup.
            // Select runs before Picked, so handlers read the new Value.
            item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(value); Picked?.Invoke(value); };
            _list.Children.Add(item);
        }
        // Example: with option values 1, 2 and 3 and Value 2, a null select keeps 2, while select
        // 5 falls back to the first option, 1. With no options, the default tuple gives 0.
        var want = select ?? Value;
        Select(_options.Any(o => o.value == want) ? want : _options.FirstOrDefault().value);
    }

    public void Select(long value)
    {
        Value = value;
        // With no match, FirstOrDefault returns a default tuple whose label is null, so the text
        // becomes empty.
        _text.Text = _options.FirstOrDefault(o => o.value == value).label ?? "";
    }
}

/// <summary>A readable table: quiet header with a hairline under it, then rows.</summary>
public sealed class Table : Grid
{
    private readonly (string head, double width, bool right)[] _cols;

    public Table(params (string head, double width, bool right)[] cols)
    {
        _cols = cols;
        // Star widths are proportional: widths 2 and 1 give the columns two thirds and one third
        // of the space.
        foreach (var c in cols) ColumnDefinitions.Add(new() { Width = new(c.width, GridUnitType.Star) });
        // A new table starts out showing its headings and the empty message.
        SetRows(Array.Empty<string[]>());
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is always added, even when no heading is drawn, so data rows always start at grid
        // row 1.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        if (_cols.Any(c => c.head != ""))
        {
            for (var c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].head, 11.5, Kit.Dim, true), 0, c, 0, 8);
            // The rule shares row 0 with the headings, and bottom alignment draws it under them.
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            var none = Kit.T(empty, 12.5, Kit.Faint, false, true);
            none.Margin = new(0, 10, 0, 4);
            Grid.SetRow(none, 1);
            Grid.SetColumnSpan(none, _cols.Length);
            Children.Add(none);
            return;
        }
        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            if (click != null)
            {
                // The hit border is added before the cells so it sits behind them. Its negative
                // margins extend it slightly past the row edges.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new(4), Margin = new(-6, 3, -6, -4), Cursor = Cursors.Hand };
                // Copies the loop index so each handler reports its own row.
                var row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                Grid.SetRow(hit, r + 1);
                Grid.SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }
            // A row shorter than the column count leaves trailing cells blank, and extra entries
            // are ignored.
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var tone = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                var cell = Kit.T(rows[r][c], 12.5, tone, false, wrap);
                // Cells stop taking hits when rows are clickable, so clicks fall through to the
                // hit border.
                cell.IsHitTestVisible = click == null;
                Add(cell, r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column except the first gets an 8 px left gap. Headings pass 8 bottom and data
        // cells pass 7 top.
        t.Margin = new(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}
