/*
 * Draws how one check's time splits into DNS, connect, TLS and first-byte phases, as one
 * proportional stacked bar with a legend row underneath.
 */
using System.Windows;
using System.Windows.Media;
using Vigil.Core;

namespace Vigil.Ui;

/// <summary>The DNS / connect / TLS / first-byte breakdown of a check, drawn as one stacked bar with a legend.</summary>
public sealed class PhaseBar : Chart
{
    private double _dns, _conn, _tls, _ttfb;

    public PhaseBar() => Height = 44;   // room for the bar and its labels

    public void Set(double dns, double conn, double tls, double ttfb)
    {
        _dns = dns; _conn = conn; _tls = tls; _ttfb = ttfb;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        // Phases that are NaN or negative are dropped, so neither the bar nor the legend shows
        // them.
        var parts = new[] { ("DNS", _dns, Kit.Blue), ("Connect", _conn, Kit.Teal), ("TLS", _tls, Kit.Watch), ("First byte", _ttfb, Kit.Accent) }
            .Where(p => !double.IsNaN(p.Item2) && p.Item2 >= 0).ToArray();
        var total = parts.Sum(p => p.Item2);

        // A placeholder is drawn when the control is narrower than 80 pixels or no phase has any
        // time.
        if (width < 80 || total <= 0)
        {
            dc.DrawText(Text("No successful checks to break down yet", Kit.Faint, 12), new Point(0, 4));
            return;
        }

        var x = 0.0;
        var labelX = 0.0;
        foreach (var (name, ms, brush) in parts)
        {
            // Each phase gets its share of the width: with 20, 30, 50 and 100 ms over 400 pixels
            // the segments are 40, 60, 100 and 200.
            var w = ms / total * width;
            // Each segment is drawn one pixel short to leave a gap, and segments under a pixel are
            // skipped.
            if (w >= 1) dc.DrawRectangle(brush, null, new Rect(x, 0, Math.Max(1, w - 1), 14));
            x += w;

            dc.DrawRoundedRectangle(brush, null, new Rect(labelX, 26, 10, 10), 2, 2);
            var label = Text(name + " " + Fmt.Ms(ms), Kit.Dim, 11);
            dc.DrawText(label, new Point(labelX + 15, 23));
            // The next legend entry starts after this label plus 32 pixels, which covers the
            // swatch, its offset and a gap.
            labelX += label.Width + 32;
        }
    }
}
