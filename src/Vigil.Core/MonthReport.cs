/*
 * Builds one calendar month's uptime summary from the database and draws it as a PDF. Build cuts
 * the window to the month and to the current time, then reads each monitor's uptime and incidents
 * for it. It adds up downtime from the part of each non-maintenance incident that falls inside the
 * window, and measures unwatched gaps the same way. SavePdf only reads the fields Build fills. Its
 * local functions share one running y cursor and start a new page, with a footer, before content
 * would pass Bottom.
 */
namespace Vigil.Core;

/// The proof of uptime for one month, and the PDF for the people who ask it. Built from the same
/// records as everything else, so the sum of the incidents in it is the downtime on the dashboard.
public sealed class MonthReport
{
    public string Title = "";
    public DateTime Month;                       // the 1st, in local time
    /// <summary>
    /// The window is half-open, from..to; every query is given to - 1 as its end.
    /// </summary>
    public long From, To;                        // the window: the month, cut off at "now"
    public List<Row> Rows = new();
    public Uptime Total = new();                 // every check, maintenance included
    public List<(Incident Inc, string Name)> Incidents = new();
    /// <summary>
    /// Counts only non-maintenance incidents, while Incidents also lists maintenance ones.
    /// </summary>
    public int IncidentCount;
    public long Downtime;
    public long NotWatched;

    public sealed class Row
    {
        public Mon M = new();
        public Uptime U = new();
        public int Incidents;
        public long Downtime;
    }

    public static MonthReport Build(Db db, IReadOnlyList<Mon> monitors, string title, DateTime month)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        var now = Fmt.Now;
        var from = Fmt.Unix(first);
        // For a month that has not begun, now is before from, so to <= from and every query below
        // is skipped.
        var to = Math.Min(Fmt.Unix(first.AddMonths(1)), now);     // a month still running ends now
        var r = new MonthReport { Title = title, Month = first, From = from, To = to };

        foreach (var m in monitors)
        {
            // When the window is empty, the row keeps a blank Uptime, so the monitor still
            // appears.
            var row = new Row { M = m, U = to > from ? db.Uptime(m.Id, from, to - 1) : new Uptime() };
            if (to > from)
                foreach (var i in db.Incidents(m.Id, from, to - 1))
                {
                    r.Incidents.Add((i, m.Name));
                    // Maintenance incidents stay in the listed incidents but add nothing to counts
                    // or downtime.
                    if (i.Maint) continue;
                    row.Incidents++;
                    // Only the overlap with the window counts, and an incident still open runs to
                    // now. With from=1000, to=5000 and an incident from 800 to 1200, this adds
                    // 1200-1000=200. Max(0, …) stops a negative value when the incident lies
                    // wholly outside the window.
                    row.Downtime += Math.Max(0, Math.Min(i.End ?? now, to) - Math.Max(i.Start, from));
                }

            r.Rows.Add(row);
            r.Total.Add(row.U);
            r.IncidentCount += row.Incidents;
            r.Downtime += row.Downtime;
        }
        if (to > from)
            r.NotWatched = db.Gaps(from, to - 1).Sum(g => Math.Max(0, Math.Min(g.End ?? now, to) - Math.Max(g.Start, from)));
        // Puts the incidents of all monitors into one timeline. OrderBy is stable, so incidents
        // with equal starts keep monitor order.
        r.Incidents = r.Incidents.OrderBy(x => x.Inc.Start).ToList();
        return r;
    }

    /// <summary>
    /// y grows down the page. Bottom is the lowest point content may reach, which leaves room for
    /// the footer at 796 and 808.
    /// </summary>
    const double Left = 46, Right = 549, Wide = Right - Left, Bottom = 782;

    public void SavePdf(string file, string version)
    {
        var pdf = new Pdf();
        // Running vertical cursor shared by every local function below.
        double y = 50;
        var utc = Fmt.Now;

        // Header: brand mark, title, and the period with how far it is run.
        pdf.Box(Left, y - 4, 4, 34, .36, .26, .84);
        pdf.Text(Left + 14, y + 12, Pdf.Bold, 17, "Uptime report: " + Title);
        // "up to" appears only when To falls before the month's end, that is, for a month still
        // running.
        pdf.Text(Left + 14, y + 27, Pdf.Regular, 9, $"{Month:MMMM yyyy}{(To < Fmt.Unix(Month.AddMonths(1)) ? $", up to {Fmt.Local(To):d MMM HH:mm}" : "")}  |  {Rows.Count} monitor{(Rows.Count == 1 ? "" : "s")}", .35);
        y += 52;

        // The five numbers, boxed across the page.
        var nums = new (string, string)[]
        {
            ("Uptime", Fmt.Pct(Total.Pct)),
            ("Incidents", IncidentCount.ToString()),
            ("Total downtime", Downtime == 0 ? "none" : Fmt.Span(Downtime)),
            ("Average response", Fmt.Ms(Total.AvgMs)),
            ("Slowest response", Fmt.Ms(Total.MsMax)),
        };
        // Five boxes of 94.2 with four gaps of 8 give 471+32=503, exactly Wide.
        const double w = 94.2;
        for (int i = 0; i < nums.Length; i++)
        {
            var x = Left + i * (w + 8);
            pdf.Box(x, y, w, 46, .955, .95, .985);
            pdf.Text(x + 9, y + 15, Pdf.Regular, 7.8, nums[i].Item1.ToUpperInvariant(), .4);
            pdf.Text(x + 9, y + 35, Pdf.Bold, 13.5, nums[i].Item2);
        }
        y += 60;

        Para($"Based on {Total.Counted:N0} checks made from this PC." +
             (Total.Slow > 0 ? $" {Total.Slow:N0} of them were slower than the monitor's threshold; slow checks count as up." : "") +
             (Total.MaintDown > 0 ? $" {Total.MaintDown:N0} failed checks inside maintenance windows are left out." : ""), size: 9, gray: .3);

        // One row per monitor: which ones carried the month.
        if (Rows.Count > 1)
        {
            Heading("By monitor");
            // Widths add up to 503, the full text width.
            double[] cols = { 110, 129, 52, 50, 62, 50, 50 };
            Cells(cols, new[] { "Monitor", "Checks", "Uptime", "Incidents", "Downtime", "Average", "Slowest" }, bold: true);
            foreach (var row in Rows)
                Cells(cols, new[]
                {
                    row.M.Name, Kind.Name(row.M.Kind) + ": " + Notifier.SafeTarget(row.M), Fmt.Pct(row.U.Pct), row.Incidents.ToString(),
                    row.Downtime == 0 ? "-" : Fmt.Span(row.Downtime), Fmt.Ms(row.U.AvgMs), Fmt.Ms(row.U.MsMax),
                });
        }
        else if (Rows.Count == 1)
        {
            var m = Rows[0].M;
            Heading("Monitor");
            Para($"{Kind.Name(m.Kind)}: {Notifier.SafeTarget(m)}  |  checked every {Fmt.Every(m.IntervalSec)}" +
                 (m.Group != "" ? $"  |  group {m.Group}" : ""), size: 9, gray: .1);
        }

        Heading("Incidents");
        if (Incidents.Count == 0)
            Para("No incidents this month.", size: 9, gray: .3);
        else
        {
            // Both sets add up to 503. With a single monitor, the first column has zero width and
            // blank text, so the cell indexes still line up.
            double[] cols = Rows.Count > 1
                ? new[] { 110.0, 92, 92, 58, 151 }
                : new[] { 0.0, 110, 110, 70, 213 };
            Cells(cols, new[] { Rows.Count > 1 ? "Monitor" : "", "Started", "Ended", "Duration", "Reason and note" }, bold: true);
            foreach (var (i, name) in Incidents)
                Cells(cols, new[]
                {
                    Rows.Count > 1 ? name : "", Fmt.Local(i.Start).ToString("d MMM, HH:mm:ss"),
                    i.End is { } e ? Fmt.Local(e).ToString("d MMM, HH:mm:ss") + (i.OpenEnded ? " (end not seen)" : "") : "still down",
                    Fmt.Span(i.Duration(utc)),
                    i.Reason + (i.Maint ? " [maintenance window: not counted]" : "") + (i.Note.Trim() != "" ? "  Note: " + i.Note.Trim() : ""),
                });
        }

        Heading("How to read this");
        Para("Vigil checks from one PC and only while that PC is on. Uptime is the share of checks that got a good answer. " +
             (NotWatched > 0 ? "For " + Fmt.Span(NotWatched) + " of this month Vigil was not watching (the PC was off, asleep or offline, or Vigil had no licence): that time is a gap in the record. It is not counted as uptime or as downtime. " : "") +
             "A failed check is tried twice more before an incident is opened, so a single blip is not an incident. " +
             "Where an incident's end was not seen, Vigil stopped watching before the monitor recovered.",
             size: 9, gray: .3);

        // Footer for the last page; earlier pages get theirs from EnsureSpace.
        Footer();
        pdf.Save(file);

        void Footer()
        {
            pdf.Line(Left, 796, Right, 796, .75, .5);
            pdf.Text(Left, 808, Pdf.Regular, 7.5, $"Vigil {version}  |  {Environment.MachineName}  |  made {DateTime.Now:d MMM yyyy, HH:mm}  |  page {pdf.Pages}", .45);
        }

        void EnsureSpace(double h)
        {
            // The footer is drawn before NewPage so it carries the number of the page just
            // finished.
            if (y + h <= Bottom) return;
            Footer();
            pdf.NewPage();
            y = 50;
        }

        void Heading(string text)
        {
            EnsureSpace(40);
            y += 10;
            pdf.Text(Left, y + 9, Pdf.Bold, 10.5, text.ToUpperInvariant());
            pdf.Line(Left, y + 14, Right, y + 14, .75, .5);
            y += 24;
        }

        // One table row, cut only between rows.
        void Cells(double[] widths, string[] cells, bool bold = false, double gray = 0)
        {
            // Each cell is wrapped to its width less 8 of padding and kept to at most three lines.
            // A missing cell becomes blank.
            var lines = widths.Select((wd, i) =>
                Pdf.Wrap(i < cells.Length ? cells[i] : "", bold ? Pdf.Bold : Pdf.Regular, 8.6, wd - 8).Take(3).ToList()).ToList();
            // Height is the tallest cell's line count, at least 1, times a line height of 8.6*1.3,
            // plus 4. Two lines give 2*11.18+4=26.36.
            double rowH = Math.Max(1, lines.Max(l => l.Count)) * 8.6 * 1.3 + 4;
            // The whole row is checked at once, so a row is never split across pages.
            EnsureSpace(rowH);
            double x = Left;
            for (int i = 0; i < widths.Length; i++)
            {
                double ty = y + 7.31;   // caps from the top of the cell, not the baseline
                foreach (var line in lines[i])
                {
                    pdf.Text(x, ty, bold ? Pdf.Bold : Pdf.Regular, 8.6, line, gray);
                    ty += 8.6 * 1.3;
                }
                x += widths[i];
            }
            y += rowH;
        }

        void Para(string text, double size = 9, double gray = .3)
        {
            foreach (var line in Pdf.Wrap(text, Pdf.Regular, size, Wide))
            {
                // Space is checked line by line, so unlike table rows, a paragraph may run onto
                // the next page.
                EnsureSpace(size * 1.35);
                pdf.Text(Left, y + size * .85, Pdf.Regular, size, line, gray);
                y += size * 1.35;
            }
            y += 3;
        }
    }
}
