/*
 * Lays out a document top to bottom by keeping one vertical cursor on the current page. The
 * constructor draws the letterhead on the first page and sets the cursor below it. Each public
 * block method asks Need for the height it is about to draw, moving to a continuation page when
 * that height would pass the foot margin, and then advances the cursor. ToBytes must come last: it
 * stamps the footer on every page only once the total page count is known, then serialises the
 * PDF.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// Shared A4 print layout for every official document the module produces — the General-
/// versammlung invitation, the Kassenabschluss annual statement, the per-invoice Handeingabe.
/// One layout → one look, one letterhead.
///
/// Multi-page: the body continues on a fresh page — repeating the club name, a thin rule and the
/// document name, so a pair of pages stays recognisably one document — whenever the next block
/// would cross the foot margin, and every page carries the "page i of N" line.
/// </summary>
internal sealed class PrintLayout
{
    /// <summary>
    /// Coordinates grow downward from the top of the page. The content width is 483pt. Bottom is
    /// the body's foot limit, and the footer is drawn below it, from 792 to 824.
    /// </summary>
    private const double Left = 56, Right = 539, Bottom = 772;
    private readonly PdfWriter _pdf;
    private readonly VereinPrint.Letterhead _lh;
    private readonly string _title;
    private PdfPage _page;
    /// <summary>
    /// Top of the next block on _page; every block advances it, and NewPage resets it.
    /// </summary>
    private double _y;

    public PrintLayout(VereinPrint.Letterhead lh, string title)
    {
        _lh = lh;
        _title = title;
        _pdf = new PdfWriter { Title = title, Author = lh.Club };
        _page = _pdf.AddPage();
        _y = Letterhead();
    }

    /// <summary>The official letterhead block — logo (or the club name) to the left, the
    /// directors' address fields to the right — above a hairline rule. Returns the y the body
    /// starts at.</summary>
    private double Letterhead()
    {
        double top = 40;
        PluginImage? logo = _lh.Logo;
        if (logo is { Width: > 0, Height: > 0 })
        {
            // Fits the logo inside a 160x62 box while keeping its aspect ratio. For example, a
            // 400x100 logo gives min(0.4, 0.62) = 0.4, so it is drawn at 160x40 and top becomes
            // 80.
            double scale = Math.Min(160.0 / logo.Width, 62.0 / logo.Height);
            double dh = logo.Height * scale;
            _page.Image(_pdf.AddImage(logo.Jpeg, logo.Width, logo.Height), Left, top, logo.Width * scale, dh);
            top = 40 + dh;
        }
        else
        {
            // Without a usable logo, the club name is set bold at 15pt, wrapped at 250pt, 19pt per
            // line.
            foreach (string ln in PdfWriter.Wrap(_lh.Club, 250, 15, true))
            {
                _page.TextRgb(Left, top + 15, ln, 15, _lh.Accent, true);
                top += 19;
            }
        }
        double rt = 40;
        // The right column keeps its own height in rt. The first entry is bold 9.5pt on 12.5pt
        // lines; the rest are grey 8.5pt on 11pt lines.
        for (int i = 0; i < _lh.Head.Count; i++)
        {
            bool first = i == 0;
            double size = first ? 9.5 : 8.5;
            foreach (string ln in PdfWriter.Wrap(_lh.Head[i], 240, size, first))
            {
                _page.TextRight(Right, rt + 9, ln, size, first, first ? 0.0 : 0.35);
                rt += first ? 12.5 : 11;
            }
        }
        // The rule sits 10pt under whichever column is taller, so neither column crosses it.
        double rule = Math.Max(top, rt) + 10;
        _page.LineRgb(Left, rule, Right, rule, 1.2, _lh.Accent);
        return rule + 28;
    }

    /// <summary>A fresh page carrying the thin continuation strip — club name, the shortened
    /// document name and an accent rule — used by <see cref="Need"/> whenever a block would not
    /// fit on the current page.</summary>
    private void NewPage()
    {
        _page = _pdf.AddPage();
        _page.Text(Left, 44, _lh.Club, 8.5, true, 0.35);
        string head = _title;
        // Each pass drops the last five characters, including any ellipsis added earlier, and
        // appends one ellipsis. The name therefore shrinks by four characters per pass until it
        // fits 260pt or has four characters or fewer.
        while (head.Length > 4 && PdfWriter.Width(head, 8.5) > 260)
        {
            head = head[..^5] + "…";
        }
        _page.TextRight(Right, 44, head, 8.5, false, 0.35);
        _page.LineRgb(Left, 52, Right, 52, 0.8, _lh.Accent);
        // Body text on continuation pages starts just below the strip's rule at 52.
        _y = 76;
    }

    /// <summary>
    /// Checks only the cursor plus the requested height. For example, at _y = 760 a 16pt kicker
    /// gives 776 &gt; 772 and starts a new page.
    /// </summary>
    private void Need(double height)
    {
        if (_y + height > Bottom)
        {
            NewPage();
        }
    }

    /// <summary>Accent label above a heading (a block's kind, the invoice number).</summary>
    public void Kicker(string text)
    {
        // An empty kicker draws nothing and leaves the cursor where it is.
        if (text.Length == 0)
        {
            return;
        }
        Need(16);
        _page.TextRgb(Left, _y + 9, text, 9, _lh.Accent, true);
        _y += 16;
    }

    /// <summary>Prominent heading; wraps within the content width and considers larger multi-line
    /// titles while paginating.</summary>
    public void Title(string text)
    {
        foreach (string ln in PdfWriter.Wrap(text, Right - Left, 19, true))
        {
            // Checked per line, so a long title may continue on the next page.
            Need(24);
            _page.Text(Left, _y + 18, ln, 19, true);
            _y += 24;
        }
        _y += 8;
    }

    /// <summary>Key/value lines; entries with an empty value are skipped, values wrap beside
    /// their key.</summary>
    public void Facts(params (string Key, string Value)[] facts)
    {
        bool any = false;
        // Whitespace-only values drop the whole entry. Keys take a 70pt column, and values wrap in
        // the remaining 413pt.
        foreach (var f in facts.Where(f => f.Value.Trim().Length > 0))
        {
            List<string> lns = PdfWriter.Wrap(f.Value, Right - Left - 70, 10, false);
            // Reserves the whole wrapped value, so one fact is never split across pages.
            Need(lns.Count * 13.5);
            _page.Text(Left, _y + 10, f.Key, 9, tracked: 0.45);
            foreach (string ln in lns)
            {
                _page.Text(Left + 70, _y + 10, ln, 10);
                _y += 13.5;
            }
            any = true;
        }
        // The trailing gap is added only if at least one fact was printed.
        if (any)
        {
            _y += 10;
        }
    }

    /// <summary>Section heading in the same accent the letterhead uses, then a hairline
    /// rule.</summary>
    public void Heading(string text)
    {
        _y += 8;
        // Reserves 48pt, more than the heading's own 30pt, so a heading is not left alone at the
        // foot of a page. The 8pt gap above is discarded when NewPage resets the cursor.
        Need(48);
        _page.TextRgb(Left, _y + 12, text, 12.5, _lh.Accent, true);
        _y += 18;
        _page.Line(Left, _y, Right, _y, 0.5, 0.8);
        _y += 12;
    }

    /// <summary>
    /// A marker must be followed by whitespace, so "3.5" at a line start stays plain text, while
    /// "3. ", "a) ", "- " and "TOP 4: " match.
    /// </summary>
    private static readonly Regex Marker = new(@"^\s*([-•*–]|\d{1,3}[.)]|[a-zA-Z][)]|TOP\s*\d{1,3}[.:]?)\s+",
        RegexOptions.CultureInvariant);

    /// <summary>Plain-text body; newlines are kept, lines wrap at the width. A leading marker — a
    /// bullet, "3." / "3)", "a)" for Satzung sub-rules, or a "TOP 3" resolution number — hangs
    /// its continuations off the text instead of off the margin, so a wrapped list item reads
    /// as one unit.</summary>
    public void Body(string text)
    {
        bool blank = false;
        foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            // Runs of blank lines collapse into a single 7pt gap.
            if (raw.Trim().Length == 0)
            {
                if (!blank)
                {
                    _y += 7;
                }
                blank = true;
                continue;
            }
            blank = false;
            Match m = Marker.Match(raw);
            string mark = "";
            string rest = raw.Trim();
            double hang = 0;
            if (m.Success)
            {
                // Dash and star bullets print as •, while numbers and letters print as written.
                // The hang is the marker width plus 7pt, but never less than 16pt.
                mark = m.Groups[1].Value is "-" or "*" or "–" ? "•" : m.Groups[1].Value;
                rest = raw[m.Length..].Trim();
                hang = Math.Max(16, PdfWriter.Width(mark, 10.5) + 7);
            }
            List<string> lines = PdfWriter.Wrap(rest, Right - Left - hang, 10.5, false);
            for (int line = 0; line < lines.Count; line++)
            {
                Need(14.5);
                // The marker appears only beside the first wrapped line; continuations align at
                // Left + hang.
                if (line == 0 && mark.Length > 0)
                {
                    _page.Text(Left, _y + 11, mark, 10.5);
                }
                _page.Text(Left + hang, _y + 11, lines[line], 10.5);
                _y += 14.5;
            }
        }
        _y += 6;
    }

    /// <summary>A shaded panel holding a short notice in bold, wrapped at the panel's
    /// width.</summary>
    public void Box(string text)
    {
        // The 12pt padding on each side narrows the text width. Two lines give h = 2 × 13.5 + 16 =
        // 43.
        List<string> lines = PdfWriter.Wrap(text, Right - Left - 24, 10, false);
        double h = lines.Count * 13.5 + 16;
        _y += 6;
        Need(h);
        _page.Box(Left, _y, Right - Left, h, 0.94);
        double ty = _y + 18;
        foreach (string ln in lines)
        {
            _page.Text(Left + 12, ty, ln, 10, true);
            ty += 13.5;
        }
        _y += h + 10;
    }

    /// <summary>Labelled sign-off lines side by side; the directors' names are deliberately not
    /// printed.</summary>
    public void Signatures(params string[] labels)
    {
        _y += 34;
        Need(50);
        // Splits the width evenly after 36pt gutters. Two labels get (483 − 36) / 2 = 223.5pt
        // each, at x = 56 and x = 315.5.
        double width = (Right - Left - 36.0 * (labels.Length - 1)) / labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            double x = Left + i * (width + 36);
            _page.Line(x, _y + 26, x + width, _y + 26, 0.7, 0.3);
            _page.Text(x, _y + 38, labels[i], 8.5, tracked: 0.4);
        }
        _y += 50;
    }

    /// <summary>A table: shaded header, hairline rows, columns proportional to <paramref name="share"/>,
    /// longest cells wrapping inside their own column; the header repeats on each new page.</summary>
    public void Table(string[] head, double[] share, IReadOnlyList<string[]> rows)
    {
        // Shares are fractions of the 483pt width and are used as given; shares summing to 1 fill
        // the width exactly.
        double[] widths = share.Select(s => s * (Right - Left)).ToArray();
        void HeaderRow()
        {
            // Reserves the 22pt header plus room for part of a row, so a header is not stranded at
            // a page foot.
            Need(32);
            _page.Box(Left, _y, Right - Left, 18, 0.93);
            double hx = Left;
            for (int c = 0; c < head.Length; c++)
            {
                _page.Text(hx + 4, _y + 12.5, head[c], 8.5, true);
                hx += widths[c];
            }
            _y += 22;
        }
        HeaderRow();
        foreach (string[] cells in rows)
        {
            // Cells are wrapped 4pt inside each column edge, and null cells print empty. Cells are
            // matched to widths by index, so a row needs no more cells than share has entries.
            List<List<string>> lines = cells.Select((t, c) => PdfWriter.Wrap(t ?? "", widths[c] - 8, 9)).ToList();
            // The tallest cell sets the row height; a cell wrapping to 3 lines makes the row 42pt.
            double rowH = lines.Max(c => c.Count) * 12 + 6;
            // Breaks here instead of calling Need, so the header can be repeated at the top of the
            // new page.
            if (_y + rowH > Bottom)
            {
                NewPage();
                HeaderRow();
            }
            double cx = Left;
            for (int c = 0; c < lines.Count; c++)
            {
                double cy = _y + 9;
                foreach (string t in lines[c])
                {
                    _page.Text(cx + 4, cy, t, 9);
                    cy += 12;
                }
                cx += widths[c];
            }
            _y += rowH;
            _page.Line(Left, _y - 2, Right, _y - 2, 0.4, 0.85);
        }
        _y += 8;
    }

    public byte[] ToBytes()
    {
        // Formatted once, so every page shows the same date.
        string asOf = _lh.T("verein.print.asOf", V.Date(_lh.Ctx, V.Today));
        // Runs after all body pages exist, so N in "page i of N" is the final count.
        for (int i = 0; i < _pdf.Pages.Count; i++)
        {
            PdfPage p = _pdf.Pages[i];
            p.Line(Left, 792, Right, 792, 0.4, 0.8);
            // Up to three foot lines, each wrapped at the 393pt foot width.
            double fy = 804;
            // Foot entries are wrapped and then flattened; only the first three resulting lines
            // are drawn, at 804, 814 and 824.
            foreach (string ln in _lh.Foot.SelectMany(f => PdfWriter.Wrap(f, 393, 7.5)).Take(3))
            {
                p.Text(Left, fy, ln, 7.5, tracked: 0.4);
                fy += 10;
            }
            // The page number and the date are right-aligned opposite the first two foot lines.
            p.TextRight(Right, 804, _lh.T("verein.print.page",
                (i + 1).ToString(CultureInfo.InvariantCulture), _pdf.Pages.Count.ToString(CultureInfo.InvariantCulture)), 7.5, tracked: 0.4);
            p.TextRight(Right, 814, asOf, 7.5, tracked: 0.4);
        }
        return _pdf.ToBytes();
    }
}
