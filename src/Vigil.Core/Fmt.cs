/*
 * Turns Unix seconds, durations, percentages, byte counts and milliseconds into display strings,
 * and builds a multi-page A4 PDF in memory. Every drawing call on Pdf appends PDF operators to the
 * current page's content, and NewPage starts a new one. Text and Wrap both pass strings through
 * Clean first, and Wrap measures each trial line with Width against the Widths table. Save lays
 * out the objects in a fixed order: catalog, page tree, three fonts, then a page and content pair
 * for each page. It computes every object number from that order before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Vigil.Core
{
    public static class Fmt
    {
        public const long Min = 60;
        public const long Hour = 3600;
        public const long Day = 86400;
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Both conversions go through the machine's local time zone, so Unix(Local(t)) returns t.
        /// </summary>
        public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();
        /// <summary>
        /// NaN counts as missing, so it shows the dash just as null does.
        /// </summary>
        private static bool Has(double? v) => v.HasValue && !double.IsNaN(v.Value);
        /// <summary>
        /// 0.4 gives "&lt;1 ms", 250 gives "250 ms", and 12345 gives "12.3 s".
        /// </summary>
        public static string Ms(double? v) => !Has(v) ? "–" : v.Value < 1 ? "<1 ms" : v.Value < 10000 ? v.Value.ToString("0") + " ms" : (v.Value / 1000).ToString("0.0") + " s";
        public static string Pct(double? v)
        {
            if (!Has(v)) return "–";
            double x = v.Value;
            if (x >= 100) return "100%";                // only a genuinely clean window reaches this
            double f = Math.Floor(x * 100) / 100;       // truncate, never round up to 100%: rounding would show 100% while there is still a small outage.
            // 99.996 floors to 99.99 and shows "99.99%". Only values of 99 or more get two
            // decimals, so the small gap below 100 stays visible.
            return f.ToString(x >= 99 ? "0.00" : "0.0") + "%";
        }
        /// <summary>
        /// Integer division truncates, so 90 gives "1 minute" and 5400 gives "1 hour".
        /// </summary>
        public static string Every(int seconds) => seconds >= 60 ? (seconds >= 3600 ? (seconds / 3600 == 1 ? "1 hour" : $"{seconds/3600} hours") : (seconds / 60 == 1 ? "1 minute" : $"{seconds/60} minutes")) : $"{seconds} seconds";
        public static string When(long unix) => Local(unix).ToString("ddd d MMM yyyy, HH:mm");
        public static string WhenSec(long unix) => Local(unix).ToString("d MMM, HH:mm:ss");
        public static string Size(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // Division stops at TB, so larger sizes show as thousands of TB. For example, 1536
            // gives "1.5 KB" and 200000 gives "195 KB".
            while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
            return bytes.ToString(i == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[i];
        }
        public static string Span(long seconds)
        {
            // Negative spans are clamped to zero. 90061 seconds gives "1d 1h 1m"; seconds are
            // dropped once hours appear.
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
            if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
            if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
            return $"{t.Seconds}s";
        }
    }

    // A small, dependency-free PDF writer using the standard base fonts (Helvetica, Helvetica-Bold, Courier), which are not embedded. Each page appends into its own content stream, so no measuring pass is needed.
    public sealed class Pdf
    {
        public const double W = 595; // A4 portrait, in points
        public const double H = 842;

        /// <summary>
        /// These numbers name the page resources /F1 to /F3, and Save writes the matching fonts as
        /// objects 3 to 5 in this order.
        /// </summary>
        public const int Regular = 1;
        public const int Bold = 2;
        public const int Mono = 3;

        private readonly List<StringBuilder> _pages = new List<StringBuilder>();
        private StringBuilder _p;

        /// <summary>
        /// A page exists from the start, so _p is never null when drawing begins.
        /// </summary>
        public Pdf() { NewPage(); }

        public int Pages => _pages.Count;
        /// <summary>
        /// Drawing then goes only to the new page; earlier pages cannot be reached again.
        /// </summary>
        public void NewPage() { _p = new StringBuilder(); _pages.Add(_p); }

        // Latin-1 is all PDF's base fonts can show, so anything else is approximated where it can be, and otherwise drawn as a question mark.
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\t': b.Append("  "); break;
                    case '\n': case '\r': b.Append(' '); break;
                    case '…': b.Append("..."); break;
                    case '–': case '—': b.Append("-"); break;
                    case '‘': case '’': b.Append("'"); break;
                    case '“': case '”': b.Append("\""); break;
                    case '›': b.Append(">"); break;
                    case '•': b.Append("-"); break;
                    case '\u200E': case '\u200F': break;
                    // Other control characters below 32 are dropped, and anything above 255
                    // becomes '?'.
                    default: if (c >= 32 && c <= 255) b.Append(c); else if (c >= 32) b.Append('?'); break;
                }
            }
            return b.ToString();
        }

        // Approximate advance width, in points, from Helvetica's character widths; bold is taken as 7% wider, and Courier is a fixed pitch.
        public static double Width(string s, int font, double size)
        {
            // Courier advances 600 units per character, so "abc" at 10 pt measures 18 pt.
            if (font == Mono) return s.Length * 0.6 * size;
            double units = 0;
            // Widths covers printable ASCII by code minus 32; any other character is costed at 556
            // units.
            foreach (char c in s) units += c >= 32 && c <= 126 ? Widths[c - 32] : 556;
            return units / 1000.0 * size * (font == Bold ? 1.07 : 1.0);
        }

        // Greedy word wrap against the real measure, not a character count, so a narrow column never overruns its neighbour.
        public static List<string> Wrap(string text, int font, double size, double width)
        {
            var lines = new List<string>();
            var cur = new StringBuilder();
            // Clean has already turned line breaks into spaces, so the text wraps as one
            // paragraph, and empty text gives no lines.
            foreach (var w0 in Clean(text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = w0;
                // A word wider than the column is cut into the longest prefixes that fit, each at
                // least one character long.
                while (Width(word, font, size) > width && word.Length > 1)
                {
                    // The pending line is flushed first so the pieces stay in reading order.
                    if (cur.Length > 0) { lines.Add(cur.ToString()); cur.Clear(); }
                    int n = word.Length;
                    while (n > 1 && Width(word.Substring(0, n), font, size) > width) n--;
                    lines.Add(word.Substring(0, n));
                    word = word.Substring(n);
                }
                var trial = cur.Length == 0 ? word : cur + " " + word;
                if (Width(trial, font, size) <= width) { cur.Clear(); cur.Append(trial); }
                else { lines.Add(cur.ToString()); cur.Clear(); cur.Append(word); }
            }
            if (cur.Length > 0) lines.Add(cur.ToString());
            return lines;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Invariant culture keeps the decimal point a dot, as PDF syntax requires whatever the
        /// user's locale; 0.5 gives "0.5" and 842 gives "842".
        /// </summary>
        private static string N(double v) => v.ToString("0.##", Inv);

        // y is measured down the page from the top, which is how the layout thinks; the flip to PDF space happens here, once.
        public void Text(double x, double y, int font, double size, string text, double gray = 0)
        {
            // Backslashes are escaped first, so the backslashes added before parentheses are not
            // doubled.
            string t = Clean(text).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            // y is the baseline; a y of 50 becomes 792 in PDF space.
            _p.Append($"BT /F{font} {N(size)} Tf {N(gray)} g {N(x)} {N(H - y)} Td ({t}) Tj ET\n");
        }

        public void Line(double x1, double y1, double x2, double y2, double gray = .75, double width = .5)
            => _p.Append($"{N(gray)} G {N(width)} w {N(x1)} {N(H - y1)} m {N(x2)} {N(H - y2)} l S\n");

        public void Box(double x, double y, double w, double h, double r, double g, double b)
            => _p.Append($"{N(r)} {N(g)} {N(b)} rg {N(x)} {N(H - y - h)} {N(w)} {N(h)} re f\n");

        public void Save(string file)
        {
            // Holds the byte offset of each object; entry i belongs to object i + 1, for the
            // cross-reference table.
            var offsets = new List<long>();
            using (var f = File.Create(file))
            {
                // Latin-1 writes one byte per character, so stream lengths and offsets match the
                // text Clean produced.
                void Write(string str) { var b = Encoding.Latin1.GetBytes(str); f.Write(b, 0, b.Length); }
                // The returned object number is simply the count after adding, so objects must be
                // written in numbering order.
                long AddObject(string body) { offsets.Add(f.Position); Write($"{offsets.Count} 0 obj\n{body}\nendobj\n"); return offsets.Count; }
                Write("%PDF-1.4\n%âãÏÓ\n");
                // Five objects come before the pages, so pages are 6, 8, 10 and so on, each
                // followed by its content; two pages give "6 0 R 8 0 R".
                int first = 6;
                string kids = string.Join(" ", Enumerable.Range(0, _pages.Count).Select(q => $"{first + q * 2} 0 R"));
                AddObject("<< /Type /Catalog /Pages 2 0 R >>");
                AddObject($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
                foreach (var name in new[] { "Helvetica", "Helvetica-Bold", "Courier" }) AddObject($"<< /Type /Font /Subtype /Type1 /BaseFont /{name} /Encoding /WinAnsiEncoding >>");
                foreach (var pg in _pages)
                {
                    int pageObj = offsets.Count + 1;
                    AddObject($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(W)} {N(H)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >> >> /Contents {pageObj + 1} 0 R >>");
                    string content = pg.ToString();
                    // Length is the byte count. Each drawing call ends in a newline, so endstream
                    // starts a fresh line.
                    AddObject($"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}endstream");
                }
                long xref = f.Position;
                // Entry 0 is the required free-list head; each entry is written to the fixed
                // twenty-byte width.
                Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
                foreach (long o in offsets) Write($"{o:0000000000} 00000 n \n");
                // Size counts object 0 as well as the written objects.
                Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            }
        }

        /// <summary>
        /// Advance widths in thousandths of the font size, indexed by character code minus 32.
        /// </summary>
        static readonly int[] Widths = {
            278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,
            556,556,278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,
            667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,
            556,222,222,500,222,833,556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584 };
    }
}
