/*
 * Small shared helpers used all over the plugin: HTML encoding, clipping posted text, dates and
 * times, template placeholders and file checks. Dates are stored as ISO text, "yyyy-MM-dd" or
 * "yyyy-MM-ddTHH:mm", and compared ordinally, so CleanDate, Today and the one-argument Stamp always
 * write that fixed-width, year-first form. Timestamps are UTC; Local turns them into the club's
 * wall-clock time (Europe/Berlin). The display forms follow the site language, German or English
 * (En); the one-argument Date and When give fixed German text for mails and CSV. Weekday names and
 * the English month names are kept here, the German month names come from VereinInstagram.MonthNames;
 * none is taken from a culture, so the output does not depend on the globalisation data of the machine.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Verein;

/// <summary>Shared helpers for text, dates and files; stateless.</summary>
internal static class V
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ── Text ────────────────────────────────────────────────────────────────

    /// <summary>
    /// HTML-encodes &amp; &lt; &gt; " and ', so the result is safe in element text and in quoted
    /// attribute values alike; null gives "". Other characters stay as they are.
    /// </summary>
    public static string H(string? s)
    {
        if (string.IsNullOrEmpty(s) || s.AsSpan().IndexOfAny("&<>\"'") < 0) return s ?? "";
        var sb = new StringBuilder(s.Length + 16);
        foreach (var c in s)
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => c.ToString(),
            });
        return sb.ToString();
    }

    /// <summary>
    /// Trims, then cuts to at most <paramref name="max"/> characters without splitting a surrogate
    /// pair, and trims the end again. Inner newlines stay; null gives "". Callers check the length
    /// of the result, so a text of blanks comes back empty.
    /// </summary>
    public static string Clip(string? s, int max) => Cut((s ?? "").Trim(), max).TrimEnd();

    /// <summary>The first <paramref name="max"/> characters at most, never half a surrogate pair.</summary>
    private static string Cut(string s, int max)
    {
        if (max <= 0) return "";
        if (s.Length <= max) return s;
        int n = char.IsHighSurrogate(s[max - 1]) ? max - 1 : max;
        return s[..n];
    }

    /// <summary>
    /// Plain text as HTML: a blank line starts a new paragraph, a single line break becomes
    /// &lt;br&gt;, and everything is encoded. "" gives "". The result is inserted as it is.
    /// </summary>
    public static string Paragraphs(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder();
        foreach (var para in Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n'), @"\n[ \t]*\n"))
        {
            var p = para.Trim('\n', ' ', '\t');
            if (p.Length == 0) continue;
            sb.Append("<p>").Append(string.Join("<br>", p.Split('\n').Select(l => H(l.TrimEnd())))).Append("</p>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Fills the {{placeholders}} of a template text: the given values first, then {{verein}} (the
    /// club's name), {{jahr}} (the current year) and {{datum}} (today's date in the site language).
    /// Unknown placeholders stay as they are; inserted values are not scanned again. null gives "".
    /// </summary>
    public static string Fill(string? text, IPluginContext ctx, IReadOnlyDictionary<string, string>? values = null)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Regex.Replace(text, @"\{\{([A-Za-z0-9_]+)\}\}", m =>
        {
            var key = m.Groups[1].Value;
            if (values is not null && values.TryGetValue(key, out var v)) return v ?? "";
            return key switch
            {
                "verein" => VereinSettings.Club(ctx),
                "jahr" => Local(DateTime.UtcNow).Year.ToString(Inv),
                "datum" => Date(ctx, Today),
                _ => m.Value,
            };
        });
    }

    /// <summary>
    /// An e-mail address for display, already encoded: a &lt;wbr&gt; after the "@" lets a long
    /// address wrap. No link of its own, because callers put it inside one. "" gives "".
    /// </summary>
    public static string Mail(string? email)
    {
        var e = (email ?? "").Trim();
        int at = e.IndexOf('@');
        return at < 0 ? H(e) : H(e[..(at + 1)]) + "<wbr>" + H(e[(at + 1)..]);
    }

    /// <summary>True for a ticked checkbox: "1", "on", "true" or "yes", ignoring case. An unticked box posts nothing.</summary>
    public static bool Checked(string? formValue) =>
        (formValue ?? "").Trim().ToLowerInvariant() is "1" or "on" or "true" or "yes";

    // ── Language ────────────────────────────────────────────────────────────

    /// <summary>The site speaks English: the "verein.lang" text is the language code itself.</summary>
    public static bool En(IPluginContext ctx) => ctx.T("verein.lang") == "en";

    private static readonly string[] MonthsEn = ["January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"];
    private static readonly string[] ShortMonthsDe = ["Jan", "Feb", "Mär", "Apr", "Mai", "Jun",
        "Jul", "Aug", "Sep", "Okt", "Nov", "Dez"];
    private static readonly string[] ShortMonthsEn = ["Jan", "Feb", "Mar", "Apr", "May", "Jun",
        "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
    // Index = (int)DayOfWeek, Sunday first.
    private static readonly string[] DaysDe = ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];
    private static readonly string[] DaysEn = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];
    private static readonly string[] ShortDaysDe = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"];
    private static readonly string[] ShortDaysEn = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    /// <summary>The twelve month names in the site language, index 0 = January.</summary>
    public static IReadOnlyList<string> MonthNames(IPluginContext ctx) => En(ctx) ? MonthsEn : VereinInstagram.MonthNames;

    // ── Time zone and parsing ───────────────────────────────────────────────

    /// <summary>The club's time zone, Europe/Berlin.</summary>
    public static TimeZoneInfo Zone { get; } = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    /// <summary>A UTC time as wall-clock time in <see cref="Zone"/> (kind Unspecified).</summary>
    public static DateTime Local(DateTime utc)
    {
        var u = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(u, Zone), DateTimeKind.Unspecified);
    }

    /// <summary>Today in the club's time zone as "yyyy-MM-dd".</summary>
    public static string Today => Local(DateTime.UtcNow).ToString("yyyy-MM-dd", Inv);

    private static readonly string[] DateTimeForms =
        ["yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"];

    /// <summary>
    /// Reads "yyyy-MM-dd" (hasTime false) or "yyyy-MM-ddTHH:mm[:ss]", also with a space for the T
    /// (hasTime true), as local wall-clock time. null, "" and anything else give false.
    /// </summary>
    public static bool TryParse(string? s, out DateTime value, out bool hasTime)
    {
        hasTime = false;
        value = default;
        var t = (s ?? "").Trim();
        if (t.Length == 10)
            return DateTime.TryParseExact(t, "yyyy-MM-dd", Inv, DateTimeStyles.None, out value);
        if (!DateTime.TryParseExact(t, DateTimeForms, Inv, DateTimeStyles.None, out value)) return false;
        hasTime = true;
        return true;
    }

    /// <summary>
    /// A posted date or date-time in the stored form: "yyyy-MM-dd", or "yyyy-MM-ddTHH:mm" with
    /// seconds dropped. Blank or unreadable input gives "", never null.
    /// </summary>
    public static string CleanDate(string? raw) =>
        TryParse(raw, out var d, out var hasTime)
            ? d.ToString(hasTime ? "yyyy-MM-dd'T'HH:mm" : "yyyy-MM-dd", Inv)
            : "";

    /// <summary>The date part (first ten characters) of a stored value, or false.</summary>
    private static bool DatePart(string? iso, out DateTime day) =>
        DateTime.TryParseExact(iso is { Length: >= 10 } ? iso[..10] : iso ?? "", "yyyy-MM-dd", Inv, DateTimeStyles.None, out day);

    // ── Display forms ───────────────────────────────────────────────────────

    /// <summary>A day in the site language: "09.01.2027" in German, "09/01/2027" in English.</summary>
    private static string DayText(IPluginContext ctx, DateTime d) => d.ToString(En(ctx) ? "dd'/'MM'/'yyyy" : "dd.MM.yyyy", Inv);

    /// <summary>
    /// The date of a stored date or date-time in the site language. "" gives ""; text that is no
    /// date (e.g. "ca. 1980") comes back unchanged.
    /// </summary>
    public static string Date(IPluginContext ctx, string? iso) =>
        string.IsNullOrEmpty(iso) ? "" : DatePart(iso, out var d) ? DayText(ctx, d) : iso;

    /// <summary>The date in fixed German for mails and CSV, "5.6.2026"; "" gives "", other text comes back unchanged.</summary>
    public static string Date(string? iso) =>
        string.IsNullOrEmpty(iso) ? "" : DatePart(iso, out var d) ? d.ToString("d.M.yyyy", Inv) : iso;

    /// <summary>
    /// Date and time of a stored value in the site language, parts joined by ", ":
    /// "[Samstag, ]12.04.2025[, 19:00 Uhr]". The time is always the last part and no part holds
    /// ", " itself, so callers may split it off. A date without time or at 00:00 has no time part.
    /// Unreadable text comes back unchanged.
    /// </summary>
    public static string When(IPluginContext ctx, string? starts, bool weekday = false)
    {
        if (!TryParse(starts, out var d, out var hasTime)) return starts ?? "";
        bool en = En(ctx);
        var parts = new List<string>(3);
        if (weekday) parts.Add((en ? DaysEn : DaysDe)[(int)d.DayOfWeek]);
        parts.Add(DayText(ctx, d));
        if (hasTime && d.TimeOfDay != TimeSpan.Zero) parts.Add(ctx.T("verein.pub.clock", d.ToString("HH:mm", Inv)));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Date and time in fixed German for mail placeholders: "Samstag, 12.04.2025, 19:00 Uhr", or
    /// without the time part when there is none. Unreadable text comes back unchanged.
    /// </summary>
    public static string When(string? starts)
    {
        if (!TryParse(starts, out var d, out var hasTime)) return starts ?? "";
        var s = DaysDe[(int)d.DayOfWeek] + ", " + d.ToString("dd.MM.yyyy", Inv);
        return hasTime && d.TimeOfDay != TimeSpan.Zero ? s + ", " + d.ToString("HH:mm", Inv) + " Uhr" : s;
    }

    /// <summary>A UTC timestamp as local date and time in the site language ("09.01.2027 14:30"); null gives "".</summary>
    public static string Stamp(IPluginContext ctx, DateTime? utc)
    {
        if (utc is not { } u) return "";
        var local = Local(u);
        return DayText(ctx, local) + " " + local.ToString("HH:mm", Inv);
    }

    /// <summary>
    /// A UTC timestamp as a sortable local "yyyy-MM-ddTHH:mm", the layout of the stored dates, so
    /// the two compare as strings; null gives "".
    /// </summary>
    public static string Stamp(DateTime? utc) => utc is { } u ? Local(u).ToString("yyyy-MM-dd'T'HH:mm", Inv) : "";

    /// <summary>The local day of a UTC timestamp, in the same form as <see cref="Date(IPluginContext, string?)"/>; null gives "".</summary>
    public static string Day(IPluginContext ctx, DateTime? utc) => utc is { } u ? DayText(ctx, Local(u)) : "";

    /// <summary>
    /// The date badge of a stored date: day of the month ("12"), short month ("Apr"), short weekday
    /// ("Sa" / "Sat"). Unreadable input gives three empty strings.
    /// </summary>
    public static (string Day, string Month, string Weekday) Badge(IPluginContext ctx, string? starts)
    {
        if (!DatePart(starts, out var d)) return ("", "", "");
        bool en = En(ctx);
        return (d.Day.ToString(Inv), (en ? ShortMonthsEn : ShortMonthsDe)[d.Month - 1], (en ? ShortDaysEn : ShortDaysDe)[(int)d.DayOfWeek]);
    }

    /// <summary>A file size for people: "512 KB", "1,5 MB" (decimal point in English), "8 MB".</summary>
    public static string Size(IPluginContext ctx, long bytes)
    {
        string text;
        if (bytes < 1024) text = Math.Max(0, bytes).ToString(Inv) + " B";
        else if (bytes < 1024 * 1024) text = Math.Round(bytes / 1024.0).ToString("0", Inv) + " KB";
        else
        {
            double mb = bytes / 1048576.0;
            text = mb.ToString(mb >= 10 ? "0" : "0.#", Inv) + " MB";
        }
        return En(ctx) ? text : text.Replace('.', ',');
    }

    // ── Files ───────────────────────────────────────────────────────────────

    /// <summary>The file types that may be stored, by lower-case extension with dot, and their MIME types.</summary>
    public static IReadOnlyDictionary<string, string> Types { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [".pdf"] = "application/pdf",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".odt"] = "application/vnd.oasis.opendocument.text",
        [".ods"] = "application/vnd.oasis.opendocument.spreadsheet",
        [".odp"] = "application/vnd.oasis.opendocument.presentation",
        [".txt"] = "text/plain; charset=utf-8",
        [".csv"] = "text/csv; charset=utf-8",
        [".zip"] = "application/zip",
        [".mp3"] = "audio/mpeg",
        [".mp4"] = "video/mp4",
    };

    /// <summary>The lower-case extension with dot when <see cref="Types"/> allows it, else "" (refused).</summary>
    public static string AllowedExt(string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return Types.ContainsKey(ext) ? ext : "";
    }

    /// <summary>An image a browser shows: .jpg, .jpeg, .png, .gif or .webp.</summary>
    public static bool IsImage(string? ext) =>
        (ext ?? "").ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp";

    /// <summary>
    /// Checks the first bytes against the extension, so a renamed file is refused: %PDF, JPEG
    /// FF D8 FF, PNG, GIF8, RIFF…WEBP, PK 03 04 (zip and the new Office and OpenDocument files),
    /// D0 CF 11 E0 (old Office), ID3 or a frame sync (mp3), "ftyp" at offset 4 (mp4); text files
    /// must hold no NUL byte. Unknown extensions and empty content give false.
    /// </summary>
    public static bool LooksLike(string? ext, byte[]? bytes)
    {
        if (bytes is not { Length: > 0 } b) return false;
        bool At(int offset, params byte[] sig) => b.Length >= offset + sig.Length && b.AsSpan(offset, sig.Length).SequenceEqual(sig);
        return (ext ?? "").ToLowerInvariant() switch
        {
            ".pdf" => At(0, "%PDF"u8.ToArray()),
            ".jpg" or ".jpeg" => At(0, 0xFF, 0xD8, 0xFF),
            ".png" => At(0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A),
            ".gif" => At(0, "GIF8"u8.ToArray()),
            ".webp" => At(0, "RIFF"u8.ToArray()) && At(8, "WEBP"u8.ToArray()),
            ".zip" or ".docx" or ".xlsx" or ".pptx" or ".odt" or ".ods" or ".odp" => At(0, 0x50, 0x4B, 0x03, 0x04),
            ".doc" or ".xls" or ".ppt" => At(0, 0xD0, 0xCF, 0x11, 0xE0),
            ".mp3" => At(0, "ID3"u8.ToArray()) || (b.Length >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0),
            ".mp4" => At(4, "ftyp"u8.ToArray()),
            ".txt" or ".csv" => Array.IndexOf(b, (byte)0) < 0,
            _ => false,
        };
    }

    /// <summary>
    /// A file name safe for downloads: control characters, quotes and \ / : * ? &lt; &gt; | become
    /// "_" (so a title such as "2024/25" keeps both parts), and dots and spaces are trimmed from the
    /// ends. Nothing left gives "datei".
    /// </summary>
    public static string SafeName(string? name)
    {
        var sb = new StringBuilder();
        foreach (var c in name ?? "")
            sb.Append(char.IsControl(c) || c is '"' or '\\' or '/' or ':' or '*' or '?' or '<' or '>' or '|' ? '_' : c);
        var s = sb.ToString().Trim(' ', '.');
        return s.Length > 0 ? s : "datei";
    }
}
