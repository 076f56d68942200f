namespace Vigil.Ui;

using System.Globalization;
using System.Windows;
using System.Windows.Media;

using Core;

using Brushes = System.Windows.Media.Brushes;

/// <summary>
/// A chart drawn in OnRender rather than built from shape elements, so resizing
/// the window repaints one element.
/// </summary>
public abstract class Chart : FrameworkElement
{
	protected Chart()
	{
		// Any pointer move repaints the whole chart, because hover is drawn in OnRender.
		MouseMove += (_, e) => { Hover = e.GetPosition(this); InvalidateVisual(); };
		MouseLeave += (_, _) => { Hover = null; InvalidateVisual(); };
		Kit.ThemeChanged += InvalidateVisual;
	}

	protected Point? Hover;

	private static readonly Typeface Face = new("Segoe UI");

	protected FormattedText Text(string s, Brush brush, double size = 11) =>
		new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush,
			VisualTreeHelper.GetDpi(this).PixelsPerDip);

	protected void Tip(DrawingContext dc, string[] lines, double px, double py)
	{
		if (lines.Length == 0) return;

		var texts = lines.Select((l, i) => Text(l, i == 0 ? Kit.Fg : Kit.Dim, i == 0 ? 12 : 11.5)).ToList();
		// There are 10 points of padding each side and 3 between lines. The text starts 6 points
		// below the top.
		var width = texts.Max(t => t.Width) + 20;
		var height = texts.Sum(t => t.Height + 3) + 10;

		// Flip to the other side of the point when there is no room, so the box
		// is never drawn half off the visual.
		var x = px + 14 + width > ActualWidth ? Math.Max(0, px - 14 - width) : px + 14;
		// The box is centred on the point vertically, but held inside the element.
		var y = Math.Max(0, Math.Min(py - height / 2, ActualHeight - height));

		dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(x, y, width, height), 6, 6);
		var at = y + 6;
		foreach (var t in texts) { dc.DrawText(t, new Point(x + 10, at)); at += t.Height + 3; }
	}
}

/// <summary>One colour per day, so a month fits in the width of the window.</summary>
public sealed class UptimeStrip : Chart
{
	public UptimeStrip(bool axis = false) { _axis = axis; Height = axis ? 92 : 24; }

	private readonly bool _axis;
	private List<DayStat> _days = new();

	public void Set(List<DayStat> days)
	{
		_days = days;
		InvalidateVisual();
	}

	/// <summary>
	/// A day with no checks shows as a gap. A day with no failures is good. A day at 99% or better
	/// is watch, and anything under 99% is bad. The legend below repeats these rules.
	/// </summary>
	private static Brush Shade(Uptime u)
	{
		if (u.Counted == 0) return Kit.Panel2;
		if (u.Down == 0) return Kit.Good;
		return u.Pct >= 99 ? Kit.Watch : Kit.Bad;
	}

	protected override void OnRender(DrawingContext dc)
	{
		var w = ActualWidth;
		// With the axis, the bars take the top 46 of 92. Labels sit at 52 and the legend at 74.
		var h = _axis ? 46 : ActualHeight;   // the month axis lives below the bars
		// When this returns early not even the backdrop is drawn, so there is no hover either.
		if (w < 40 || _days.Count == 0) return;

		// Transparent backdrop first, so hit testing covers the whole element and
		// not only the drawn pixels.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));

		var width = w / _days.Count;
		// For example, 31 days in 600 wide gives 19.35 per day, a gap of 2 and a bar of 17.35.
		var gap = width >= 5 ? 2 : width >= 3 ? 1 : 0;
		// A bar is kept at least 1 wide even when a day gets less, so days overlap rather than
		// vanish.
		var bar = Math.Max(1, width - gap);

		// The day under the pointer, outlined so it reads whichever shade it is.
		// The whole column counts, under the bar and in the gap beside it, so the
		// outline never vanishes between two days.
		int hover;
		// Hover counts only over the bars, not over the axis labels or the legend.
		if (Hover is { } p && p.Y <= h + 4)
			hover = Math.Clamp((int)(p.X / width), 0, _days.Count - 1);
		else
			hover = -1;

		for (var i = 0; i < _days.Count; i++)
		{
			var c = new Rect(i * width, 0, bar, h);
			// The corner radius is capped at half the bar, so thin bars stay square.
			dc.DrawRoundedRectangle(Shade(_days[i].U), null, c, Math.Min(2, bar / 2), Math.Min(2, bar / 2));
			if (i == hover)
				dc.DrawRoundedRectangle(null, new Pen(Kit.Fg, 1), c, 2, 2);
		}

		if (_axis)
		{
			var last = -100.0;
			for (var i = 0; i < _days.Count; i++)
			{
				var d = _days[i].Day;
				// Labels go on the first day, on each 1st of the month and on Mondays.
				if (i != 0 && d.Day != 1 && d.DayOfWeek != DayOfWeek.Monday) continue;
				var t = Text(d.ToString("d MMM"), Kit.Dim, 10.5);
				var x = i * width;
				// A label is skipped when it falls within 12 of the previous one or would run off
				// the right edge.
				if (x < last + 12 || x + t.Width > w) continue;
				dc.DrawText(t, new Point(x, h + 6));
				last = x + t.Width;
			}

			var lx = 0.0;
			var ly = h + 28.0;
			void Legend(string name, Brush brush)
			{
				dc.DrawRoundedRectangle(brush, null, new Rect(lx, ly + 2, 10, 10), 2, 2);
				var n = Text(name, Kit.Dim, 10.5);
				dc.DrawText(n, new Point(lx + 15, ly));
				lx += n.Width + 30;
			}
			Legend("Every check passed", Kit.Good);
			Legend("Some failed (99% or better)", Kit.Watch);
			Legend("Under 99%", Kit.Bad);
			Legend("Not checked: a gap, not downtime", Kit.Panel2);
		}

		if (hover >= 0 && Hover is { } o)
		{
			var d = _days[hover];
			var lines = new List<string> { d.Day.ToString("ddd d MMM yyyy") };
			if (d.U.Counted == 0) lines.Add("Not checked that day");
			else
			{
				lines.Add("Uptime " + Fmt.Pct(d.U.Pct));
				lines.Add($"{d.U.Counted:N0} checks, {d.U.Down:N0} failed" + (d.U.Slow > 0 ? $", {d.U.Slow:N0} slow" : ""));
				if (!double.IsNaN(d.U.AvgMs)) lines.Add("Average response " + Fmt.Ms(d.U.AvgMs));
			}
			Tip(dc, lines.ToArray(), o.X, _axis ? o.Y : ActualHeight / 2);
		}
	}
}

public sealed class ResponseChart : Chart
{
	public ResponseChart() { Height = 230; }

	private List<SeriesPoint> _points = new();
	private List<Gap> _gaps = new();
	private long _from, _to;
	private int _slowMs;
	private bool _hourly;
	private int _breakAfter = 180;

	public void Set(List<SeriesPoint> points, List<Gap> gaps, long from, long to, int intervalSec, int slowMs, bool hourly)
	{
		_points = points;
		_gaps = gaps;
		_from = from;
		// To is kept above From, so X never divides by zero.
		_to = Math.Max(to, from + 1);
		// Hourly points are averages over an hour, so they never break on the pace of the monitor.
		_breakAfter = hourly ? 7260 : Math.Max(90, intervalSec * 5 / 2);
		_slowMs = slowMs;
		_hourly = hourly;
		InvalidateVisual();
	}

	/// <summary>
	/// This rounds up to 1, 2, 2.5, 5 or 10 times a power of ten. 340 gives 500, and 0.3 gives 0.5.
	/// </summary>
	private static double NiceCeiling(double v)
	{
		if (v <= 0) return 100;
		var mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
		foreach (var m in new[] { 1, 2, 2.5, 5, 10 })
			if (v <= m * mag) return m * mag;
		return 10 * mag;
	}

	protected override void OnRender(DrawingContext dc)
	{
		var w = ActualWidth;
		var h = ActualHeight;
		if (w < 120) return;

		// Backdrop, so the whole element is a hit-test target rather than just
		// wherever a line happens to have been stroked.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

		// The left margin holds the value labels and the bottom margin holds the time labels.
		const double L = 54, R = 8, T = 10, B = 24;
		var left = L;
		var right = w - R;
		var top = T;
		var bottom = h - B;
		var pw = right - left;
		var ph = bottom - top;

		// Times outside the window are pinned to the edges.
		double X(long t) => left + Math.Clamp((double)(t - _from) / (_to - _from), 0, 1) * pw;

		var drawn = _points.Where(p => !double.IsNaN(p.Ms)).ToList();

		var max = drawn.Count == 0 ? 100 : drawn.Max(p => p.Ms);
		// This is skipped when the threshold is over three times the slowest reading: 200 ms with
		// slow at 500 scales to 1000, but slow at 700 is left off.
		if (_slowMs > 0 && _slowMs < max * 3) max = Math.Max(max, _slowMs);   // keep the slow line on screen
		// This leaves 10% headroom: a top reading of 420 ms becomes 462, then 500.
		max = NiceCeiling(max * 1.1);
		double Y(double v) => bottom - Math.Clamp(v / max, 0, 1) * ph;

		// Vigil was not checking: mark it as such rather than drawing a flat line at zero.
		foreach (var g in _gaps)
		{
			var x1 = X(Math.Max(g.Start, _from));
			var x2 = X(Math.Min(g.End ?? _to, _to));
			if (x2 - x1 >= 1)
				dc.DrawRectangle(Kit.Alpha(Kit.Grey, 46), null, new Rect(x1, top, x2 - x1, ph));
		}

		var grid = new Pen(Kit.Line, 1);
		for (var i = 0; i <= 4; i++)
		{
			var v = max * i / 4;
			// Adding half a pixel puts a 1-wide line on a pixel centre, so it renders crisp.
			var y = Math.Round(Y(v)) + 0.5;
			dc.DrawLine(grid, new Point(left, y), new Point(right, y));
			// This makes the bottom label read 0.
			var t = Text(Fmt.Ms(v == 0 ? 0.0001 : v).Replace("<1 ms", "0"), Kit.Dim);
			dc.DrawText(t, new Point(left - t.Width - 8, y - t.Height / 2));
		}

		// Time axis: hours for a short span, days for a longer one
		var span = _to - _from;
		// Spans up to 2 days get a mark every 4 hours, up to 8 days daily, and longer spans every
		// 5 days.
		var step = span <= 172800 ? 14400L : span <= 691200 ? 86400L : 432000L;
		var start = Fmt.Local(_from);
		// The first mark is the next midnight, or the next 4-hour mark: a start at 13:20 gives
		// 16:00.
		var first = span > 172800 ? start.Date.AddDays(1) : start.Date.AddHours(start.Hour / 4 * 4 + 4);
		var lastLabel = double.MinValue;
		for (var t = first; Fmt.Unix(t) <= _to; t = t.AddSeconds(step))
		{
			var label = Text(t.ToString(span <= 172800 ? "HH:mm" : "d MMM"), Kit.Dim);
			// Keep labels apart, and keep them on the element.
			var x = X(Fmt.Unix(t)) - label.Width / 2;
			if (x < lastLabel + 12 || x + label.Width > w) continue;
			dc.DrawText(label, new Point(x, bottom + 5));
			lastLabel = x + label.Width;
		}

		// Threshold above which a success counts as slow
		if (_slowMs > 0 && _slowMs <= max)
		{
			var y = Math.Round(Y(_slowMs)) + 0.5;
			dc.DrawLine(new Pen(Kit.Watch, 1) { DashStyle = new DashStyle(new double[] { 4, 4 }, 0) }, new Point(left, y), new Point(right, y));
			var t = Text("slow", Kit.Watch, 10);
			dc.DrawText(t, new Point(right - t.Width, y - t.Height - 1));
		}

		// When every point is NaN the list is not empty. Then the chart shows failure ticks and no
		// line.
		if (_points.Count == 0)
		{
			var none = Text("No checks in this period", Kit.Faint, 12);
			dc.DrawText(none, new Point(left + (pw - none.Width) / 2, top + (ph - none.Height) / 2));
			return;
		}

		// Line, then a dot where there are few enough checks to read them individually
		var geo = new StreamGeometry();
		using (var path = geo.Open())
		{
			long last = 0;
			var began = false;
			foreach (var p in _points)
			{
				// A failed check leaves a hole in the line.
				if (double.IsNaN(p.Ms)) { began = false; continue; }
				var pt = new Point(X(p.Ts), Y(p.Ms));
				if (!began || p.Ts - last > _breakAfter) path.BeginFigure(pt, false, false);
				else path.LineTo(pt, true, true);
				began = true;
				last = p.Ts;
			}
		}
		dc.DrawGeometry(null, new Pen(Kit.Accent, 1.6) { LineJoin = PenLineJoin.Round }, geo);

		// Dots are drawn only for 60 readings or fewer.
		if (drawn.Count <= 60)
			foreach (var p in drawn)
				dc.DrawEllipse(Kit.Accent, null, new Point(X(p.Ts), Y(p.Ms)), 2, 2);

		// Failures are marked along the bottom, including points that have no reading.
		foreach (var p in _points.Where(p => p.Down > 0))
			dc.DrawRectangle(Kit.Bad, null, new Rect(X(p.Ts) - 1, bottom - 12, 2, 12));

		// Hover: reading and tooltip
		if (Hover is { } hp && hp.X >= left && hp.X <= right)
		{
			// The return above guarantees there is at least one point here.
			var nearest = _points.MinBy(p => Math.Abs(X(p.Ts) - hp.X));
			var x = X(nearest.Ts);
			dc.DrawLine(new Pen(Kit.Alpha(Kit.Fg, 60), 1), new Point(x, top), new Point(x, bottom));
			var lines = new List<string> { Fmt.Local(nearest.Ts).ToString(_hourly ? "ddd d MMM, HH:00" : "ddd d MMM, HH:mm:ss") };
			if (_hourly)
			{
				lines.Add(double.IsNaN(nearest.Ms) ? "No successful check that hour" : "Average " + Fmt.Ms(nearest.Ms) + ", slowest " + Fmt.Ms(nearest.Max));
				if (nearest.Down > 0) lines.Add($"{nearest.Down} failed check{(nearest.Down == 1 ? "" : "s")}");
			}
			else if (double.IsNaN(nearest.Ms)) lines.Add("Down");
			else
			{
				dc.DrawEllipse(Kit.Bg, new Pen(Kit.Accent, 2), new Point(x, Y(nearest.Ms)), 4, 4);
				lines.Add("Response " + Fmt.Ms(nearest.Ms));
				var phases = new List<string>();
				if (!double.IsNaN(nearest.Dns)) phases.Add("DNS " + Fmt.Ms(nearest.Dns));
				if (!double.IsNaN(nearest.Conn)) phases.Add("connect " + Fmt.Ms(nearest.Conn));
				if (!double.IsNaN(nearest.Tls)) phases.Add("TLS " + Fmt.Ms(nearest.Tls));
				if (!double.IsNaN(nearest.Ttfb)) phases.Add("first byte " + Fmt.Ms(nearest.Ttfb));
				if (phases.Count > 0) lines.Add(string.Join("  ·  ", phases));
			}

			// Say why Vigil was not checking when the pointer is over one of those bands
			var gap = _gaps.FirstOrDefault(g => hp.X >= X(g.Start) && hp.X <= X(g.End ?? _to));
			if (gap != null) lines.Add(Gap.Describe(gap.Reason));

			Tip(dc, lines.ToArray(), x, hp.Y);
		}
	}
}
