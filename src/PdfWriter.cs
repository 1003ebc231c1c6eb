/*
 * A small PDF writer, just enough for PrintLayout: A4 portrait pages that carry text in the
 * standard Type1 fonts Helvetica and Helvetica-Bold, lines, filled boxes and embedded JPEG images.
 * Callers place everything in points with y growing downward from the top edge, as PrintLayout
 * does; PdfPage flips each y to PDF's bottom-up coordinates while it writes the page's content
 * stream. Text is converted to Windows-1252 bytes (the fonts use /WinAnsiEncoding), and Width and
 * Wrap measure it with the fonts' standard advance widths, so measured and printed text agree.
 * ToBytes writes a PDF 1.4 file: catalog, page tree, fonts, info, images, then each page with its
 * uncompressed content stream, followed by the xref table and trailer.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// One PDF document under construction. Pages and images are added in order; <see cref="ToBytes"/>
/// serialises the whole document at the end.
/// </summary>
public sealed class PdfWriter
{
    /// <summary>A4 portrait height in points.</summary>
    internal const double PageHeight = 842;

    private readonly List<PdfPage> _pages = [];
    private readonly List<PdfImage> _images = [];

    /// <summary>Document title for the Info dictionary.</summary>
    public string Title { get; set; } = "";

    /// <summary>Document author for the Info dictionary.</summary>
    public string Author { get; set; } = "";

    /// <summary>All pages in the order they were added.</summary>
    public IReadOnlyList<PdfPage> Pages => _pages;

    /// <summary>Appends an empty A4 page and returns it for drawing.</summary>
    public PdfPage AddPage()
    {
        var page = new PdfPage();
        _pages.Add(page);
        return page;
    }

    /// <summary>
    /// Embeds a JPEG as it is (DCTDecode). The colour space follows the component count in the
    /// JPEG's frame header: 1 gray, 4 CMYK, otherwise RGB. Width and height are the image's pixel
    /// size. The returned handle is drawn with <see cref="PdfPage.Image"/> on any page.
    /// </summary>
    public PdfImage AddImage(byte[] jpeg, int width, int height)
    {
        var img = new PdfImage("Im" + (_images.Count + 1), jpeg, width, height, Components(jpeg));
        _images.Add(img);
        return img;
    }

    /// <summary>Component count from the first SOF marker; 3 when none is found.</summary>
    private static int Components(byte[] jpeg)
    {
        int i = 2;
        while (i + 9 < jpeg.Length && jpeg[i] == 0xFF)
        {
            byte marker = jpeg[i + 1];
            // SOF0..SOF15, except DHT (C4), JPG (C8) and DAC (CC).
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                return jpeg[i + 9];
            }
            i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]);
        }
        return 3;
    }

    /// <summary>
    /// Serialises the document: objects 1–4 are catalog, page tree and the two fonts, 5 is the
    /// info dictionary, then one object per image, then a page object and its content stream per
    /// page. Fonts and images sit in the page tree's resources, which every page inherits.
    /// </summary>
    public byte[] ToBytes()
    {
        var ms = new MemoryStream();
        var offsets = new List<long>();
        void Raw(string s)
        {
            byte[] b = Encoding.Latin1.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }
        void Obj(string body)
        {
            offsets.Add(ms.Position);
            Raw(offsets.Count + " 0 obj\n" + body + "\nendobj\n");
        }
        void Stream(string dict, byte[] data)
        {
            offsets.Add(ms.Position);
            Raw(offsets.Count + " 0 obj\n<< " + dict + " /Length " + data.Length + " >>\nstream\n");
            ms.Write(data, 0, data.Length);
            Raw("\nendstream\nendobj\n");
        }

        int firstImage = 6;
        int firstPage = firstImage + _images.Count;
        string kids = string.Join(" ", _pages.Select((_, i) => (firstPage + 2 * i) + " 0 R"));
        string xobjects = string.Join(" ", _images.Select((img, i) => "/" + img.Name + " " + (firstImage + i) + " 0 R"));

        Raw("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj("<< /Type /Pages /Kids [" + kids + "] /Count " + _pages.Count
            + " /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << "
            + xobjects + " >> >> >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        Obj("<< /Title " + InfoText(Title) + " /Author " + InfoText(Author) + " >>");
        foreach (PdfImage img in _images)
        {
            string space = img.Components switch { 1 => "/DeviceGray", 4 => "/DeviceCMYK", _ => "/DeviceRGB" };
            Stream("/Type /XObject /Subtype /Image /Width " + img.Width + " /Height " + img.Height
                + " /ColorSpace " + space + " /BitsPerComponent 8 /Filter /DCTDecode", img.Jpeg);
        }
        for (int i = 0; i < _pages.Count; i++)
        {
            Obj("<< /Type /Page /Parent 2 0 R /Contents " + (firstPage + 2 * i + 1) + " 0 R >>");
            Stream("", Encoding.Latin1.GetBytes(_pages[i].Content.ToString()));
        }

        long xref = ms.Position;
        var sb = new StringBuilder();
        sb.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (long o in offsets)
        {
            sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }
        sb.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R /Info 5 0 R >>\n")
            .Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        Raw(sb.ToString());
        return ms.ToArray();
    }

    /// <summary>A PDF text string: a literal string for plain ASCII, otherwise UTF-16BE with a
    /// byte order mark, written as a hex string.</summary>
    private static string InfoText(string s)
    {
        if (s.All(c => c >= 0x20 && c < 0x7F))
        {
            return "(" + Escape(s) + ")";
        }
        return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
    }

    /// <summary>Escapes the three characters that are special inside a literal string.</summary>
    internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>
    /// Windows-1252 characters 0x80–0x9F, by position; '\0' marks the codes that have no
    /// character.
    /// </summary>
    private const string High = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";

    /// <summary>
    /// Converts text to WinAnsi codes, one char per byte (0–255). Characters without a code,
    /// control characters included, become '?'.
    /// </summary>
    internal static string Encode(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (Rune r in text.EnumerateRunes())
        {
            int v = r.Value;
            int hi = v >= 0x100 && v <= 0xFFFF ? High.IndexOf((char)v) : -1;
            sb.Append(v is >= 0x20 and < 0x7F or >= 0xA0 and <= 0xFF ? (char)v
                : hi >= 0 ? (char)(0x80 + hi) : '?');
        }
        return sb.ToString();
    }

    /// <summary>Helvetica advance widths per 1000 em for WinAnsi codes 32–255 (0 = no glyph).</summary>
    private static readonly short[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0,
        556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
        0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667,
        278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 578, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500,
    ];

    /// <summary>Helvetica-Bold advance widths per 1000 em for WinAnsi codes 32–255 (0 = no glyph).</summary>
    private static readonly short[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0,
        556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
        0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667,
        278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,
        611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556,
    ];

    /// <summary>Width in points of already encoded WinAnsi text.</summary>
    internal static double EncodedWidth(string codes, double size, bool bold)
    {
        short[] table = bold ? Bold : Regular;
        double units = 0;
        foreach (char c in codes)
        {
            units += table[c - 32];
        }
        return units * size / 1000;
    }

    /// <summary>Printed width of text in points at the given size, without character spacing.</summary>
    public static double Width(string text, double size, bool bold = false) => EncodedWidth(Encode(text), size, bold);

    /// <summary>
    /// Greedy word wrap by printed width. Each '\n' starts a new line (an empty paragraph gives an
    /// empty line), words are separated by spaces, and a word wider than the width on its own is
    /// broken between characters. Always returns at least one line.
    /// </summary>
    public static List<string> Wrap(string text, double width, double size, bool bold = false)
    {
        var lines = new List<string>();
        foreach (string para in text.Split('\n'))
        {
            string line = "";
            foreach (string word in para.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (Width(next, size, bold) <= width)
                {
                    line = next;
                    continue;
                }
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
                line = word;
                // Breaks an over-long word into pieces that fit, at least one character each.
                while (Width(line, size, bold) > width && line.Length > 1)
                {
                    int n = 1;
                    while (n < line.Length && Width(line[..(n + 1)], size, bold) <= width)
                    {
                        n++;
                    }
                    lines.Add(line[..n]);
                    line = line[n..];
                }
            }
            lines.Add(line);
        }
        return lines;
    }
}

/// <summary>
/// One A4 page. Every drawing call appends operators to the page's content stream; coordinates
/// are points from the top-left corner, y growing downward, and are flipped here.
/// </summary>
public sealed class PdfPage
{
    /// <summary>The content stream, one char per byte.</summary>
    internal StringBuilder Content { get; } = new();

    internal PdfPage()
    {
    }

    /// <summary>Number in PDF syntax: invariant, at most three decimals.</summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>PDF y for a y measured from the top edge.</summary>
    private static double Flip(double y) => PdfWriter.PageHeight - y;

    /// <summary>Writes one text run; color is the fill color operator to use.</summary>
    private void Run(double x, double y, string codes, double size, bool bold, string color, double tracked)
    {
        Content.Append("BT ").Append(color).Append(bold ? " /F2 " : " /F1 ").Append(N(size)).Append(" Tf ")
            .Append(N(tracked)).Append(" Tc ").Append(N(x)).Append(' ').Append(N(Flip(y))).Append(" Td (")
            .Append(PdfWriter.Escape(codes)).Append(") Tj ET\n");
    }

    /// <summary>Text with its baseline at y, starting at x. gray 0 is black, 1 white; tracked is
    /// extra spacing after each character in points.</summary>
    public void Text(double x, double y, string text, double size, bool bold = false, double gray = 0, double tracked = 0)
    {
        Run(x, y, PdfWriter.Encode(text), size, bold, N(gray) + " g", tracked);
    }

    /// <summary>Like <see cref="Text"/>, but the last character ends at right.</summary>
    public void TextRight(double right, double y, string text, double size, bool bold = false, double gray = 0, double tracked = 0)
    {
        string codes = PdfWriter.Encode(text);
        double w = PdfWriter.EncodedWidth(codes, size, bold) + tracked * Math.Max(0, codes.Length - 1);
        Run(right - w, y, codes, size, bold, N(gray) + " g", tracked);
    }

    /// <summary>Text in a colour given as red, green and blue parts from 0 to 1.</summary>
    public void TextRgb(double x, double y, string text, double size, (double R, double G, double B) rgb, bool bold = false)
    {
        Run(x, y, PdfWriter.Encode(text), size, bold, N(rgb.R) + " " + N(rgb.G) + " " + N(rgb.B) + " rg", 0);
    }

    /// <summary>A straight gray line of the given stroke width.</summary>
    public void Line(double x1, double y1, double x2, double y2, double width, double gray)
    {
        Stroke(x1, y1, x2, y2, width, N(gray) + " G");
    }

    /// <summary>A straight coloured line of the given stroke width.</summary>
    public void LineRgb(double x1, double y1, double x2, double y2, double width, (double R, double G, double B) rgb)
    {
        Stroke(x1, y1, x2, y2, width, N(rgb.R) + " " + N(rgb.G) + " " + N(rgb.B) + " RG");
    }

    /// <summary>Writes one stroked segment with its own width and stroke colour.</summary>
    private void Stroke(double x1, double y1, double x2, double y2, double width, string color)
    {
        Content.Append("q ").Append(N(width)).Append(" w ").Append(color).Append(' ')
            .Append(N(x1)).Append(' ').Append(N(Flip(y1))).Append(" m ")
            .Append(N(x2)).Append(' ').Append(N(Flip(y2))).Append(" l S Q\n");
    }

    /// <summary>A filled gray rectangle; y is its top edge.</summary>
    public void Box(double x, double y, double w, double h, double gray)
    {
        Content.Append("q ").Append(N(gray)).Append(" g ").Append(N(x)).Append(' ').Append(N(Flip(y + h)))
            .Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f Q\n");
    }

    /// <summary>Draws an added image scaled into the rectangle at x, y (top edge) of w × h.</summary>
    public void Image(PdfImage img, double x, double y, double w, double h)
    {
        Content.Append("q ").Append(N(w)).Append(" 0 0 ").Append(N(h)).Append(' ').Append(N(x)).Append(' ')
            .Append(N(Flip(y + h))).Append(" cm /").Append(img.Name).Append(" Do Q\n");
    }
}

/// <summary>
/// Handle of an image embedded by <see cref="PdfWriter.AddImage"/>: its resource name, the JPEG
/// bytes, its pixel size and the JPEG's component count.
/// </summary>
public sealed record PdfImage(string Name, byte[] Jpeg, int Width, int Height, int Components);
