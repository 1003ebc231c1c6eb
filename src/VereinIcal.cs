/*
 * Builds iCalendar text for two feeds and registers their GET routes. The public handler keeps
 * non-draft public events, optionally of one type. The personal handler checks a 40-character hex
 * token against active adult people with an active member account, then gathers non-draft events
 * and the meetings that person may see. Both hand their selection to Calendar, which writes the
 * VCALENDAR envelope and one VEVENT per parsable entry. Times writes the start and end lines, and
 * Esc and Fold apply the text escaping and line-length rules that every line passes through.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// ICS-Feeds. Zwei Varianten:
///
/// • <b>Öffentlicher Feed</b> /verein/termine.ics — nur öffentliche Termine, keine Gästelisten,
///   keine Sitzungen, kein interner Text. Für den externen Kalender-Abo, Clubnews und Website.
/// • <b>Persönlicher Feed</b> /verein/kalender/&lt;token&gt;.ics — alles, was der Person nach
///   <c>VereinStore.InAudience</c> angezeigt würde: nicht öffentliche Termine, alle Meldestatus,
///   dazu die Sitzungen des eigenen Gremiums. Adresse enthält ein 160-Bit-Geheimnis.
///
/// Alle Zeiten sind Europe/Berlin, als UTC ausgedrückt. <c>VALUE=DATE</c>· heißt in ICS exklusives
/// Ende-Datum; deshalb wird aus einem Tages-Termin +1 Tag, aus mehrtägigem Ende um einen Tag verlängert.
/// </summary>
public static class VereinIcal
{
    public const string PublicFeed = "/verein/termine.ics";

    public static string PersonalFeed(string token) => "/verein/kalender/" + token + ".ics";

    /// <summary>Beide Feeds.</summary>
    public static void Configure(IPluginBuilder b)
    {
        var pub = new PublicRouteOptions { Methods = PluginMethod.Get, DefaultLanguageOnly = true };
        b.Route(PublicFeed, PublicAsync, pub);
        // The personal route uses the same options as the public one; the secret token in the path
        // is the only gate.
        b.Route("/verein/kalender/{token}", PersonalAsync, pub);
    }

    /// <summary>
    /// 20 random bytes give 40 lowercase hex characters, the exact shape PersonalAsync accepts.
    /// </summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    private static async Task<PluginResult> PublicAsync(IPluginContext ctx, CancellationToken ct)
    {
        // An empty value means no type filter; otherwise the type must match ignoring case.
        var kind = ctx.Request.Q("art").Trim();                           // optionaler Feed je Terminart, z. B. ?art=Ausflug
        var events = (await new VereinStore(ctx.Data).EventsAsync(ct))
            .Where(e => !e.Draft && e.Public && (kind.Length == 0 || string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase)));
        // With a type filter, the type is appended to the calendar name after a separator.
        var name = ctx.T("verein.ical.public", VereinSettings.Club(ctx)) + (kind.Length > 0 ? " · " + V.Clip(kind, 60) : "");
        return Calendar(ctx, name, events, []);
    }

    private static async Task<PluginResult> PersonalAsync(IPluginContext ctx, CancellationToken ct)
    {
        string token = ctx.Request.R("token");
        // The route captures the ".ics" suffix that PersonalFeed appends, so it is stripped before
        // validation.
        if (token.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)) token = token[..^4];   // „token.ics"
        // Malformed tokens are rejected before any people are loaded.
        if (token.Length != 40 || !token.All(Uri.IsHexDigit)) return PluginResult.NotFound();
        var store = new VereinStore(ctx.Data);
        var people = await store.PeopleAsync(ct);
        // FixedTimeEquals returns false when the lengths differ, so a person whose CalToken has
        // another length never matches; the first match wins.
        var me = people.FirstOrDefault(p =>
            !p.Child && p.Active && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(p.CalToken), Encoding.ASCII.GetBytes(token)));
        // Every failure answers NotFound, so an unknown token looks the same as a disabled person
        // or account.
        if (me is null || !me.HasAccount) return PluginResult.NotFound();
        var acct = await ctx.Members.FindAsync(me.MemberId, ct);
        if (acct is null || !acct.IsActive) return PluginResult.NotFound();
        var boardRoles = VereinSettings.BoardList(ctx);
        // A person counts as board if any of their roles appears in the configured board list,
        // ignoring case.
        bool board = me.Roles.Any(r => boardRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
        var type = ctx.Request.Q("typ");                                  // ?typ=sitzungen → nur Gremientermine
        // The comparison is case-sensitive: "sitzungen" drops events, "termine" drops meetings,
        // and any other value keeps both.
        var events = type == "sitzungen"
            ? Enumerable.Empty<Event>()
            : (await store.EventsAsync(ct)).Where(e => !e.Draft);         // alle Anmeldestatus, auch nicht öffentliche
        var meetings = type == "termine"
            ? Enumerable.Empty<Meeting>()
            : (await store.MeetingsAsync(ct)).Where(m =>
                board || VereinStore.InAudience(me, m.Audience, boardRoles));   // eigene Sitzungen — anderen Gremien lesen nur mit Vorstandsrolle mit
        return Calendar(ctx, ctx.T("verein.ical.mine", VereinSettings.Club(ctx)), events, meetings);
    }

    internal static PluginResult Calendar(IPluginContext ctx, string name, IEnumerable<Event> events, IEnumerable<Meeting> meetings, string? download = null)
    {
        // With no origin, the UID host falls back to localhost and no URL lines are written.
        var b = VereinMail.Origin(ctx);
        string host = new Uri(b.Length > 0 ? b : "https://localhost").Host;
        var sb = new StringBuilder();
        // Every line goes through Fold and ends in CRLF, as the iCalendar format requires.
        void L(string line) => sb.Append(Fold(line)).Append("\r\n");
        L("BEGIN:VCALENDAR");
        L("VERSION:2.0");
        L("PRODID:-//NorreRo//Verein//DE");
        L("CALSCALE:GREGORIAN");
        L("METHOD:PUBLISH");
        L("X-WR-CALNAME:" + Esc(name));
        L("X-WR-TIMEZONE:Europe/Berlin");
        L("REFRESH-INTERVAL;VALUE=DURATION:PT6H");
        L("X-PUBLISHED-TTL:PT6H");
        // One DTSTAMP in UTC is shared by all entries of this response.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        foreach (var e in events)
        {
            // Entries whose start V.TryParse rejects are left out without notice.
            if (!V.TryParse(e.Starts, out var s, out bool hasTime)) continue;
            L("BEGIN:VEVENT");
            // The UID depends only on the id and host, so clients update an entry on refresh
            // instead of duplicating it.
            L("UID:event-" + e.Id + "@" + host);
            L("DTSTAMP:" + stamp);
            Times(L, s, hasTime, e.Ends, defaultHours: 2);
            L("SUMMARY:" + Esc(e.Title + (e.Cancelled ? ctx.T("verein.ical.cancelled") : "")));
            if (e.Place.Length > 0) L("LOCATION:" + Esc(e.Place));
            var desc = new List<string>();
            if (e.Description.Length > 0) desc.Add(e.Description);
            // The meeting point is only added for non-public events, so it never reaches the
            // public feed.
            if (e.Meeting.Length > 0 && !e.Public) desc.Add(ctx.T("verein.ical.meetingPoint", e.Meeting));
            if (desc.Count > 0) L("DESCRIPTION:" + Esc(string.Join("\n\n", desc)));
            // Public events link to their public page; the others link into the member area.
            if (b.Length > 0) L("URL:" + b + (e.Public ? VereinEvents.PagePath(e.Id) : "/mitglied/termine/" + e.Id));
            if (e.Cancelled) L("STATUS:CANCELLED");
            L("END:VEVENT");
        }

        foreach (var m in meetings)
        {
            if (!V.TryParse(m.Starts, out var s, out bool hasTime)) continue;
            L("BEGIN:VEVENT");
            L("UID:meeting-" + m.Id + "@" + host);
            L("DTSTAMP:" + stamp);
            // Meetings carry no end, so they become either an all-day entry or a two-hour slot.
            Times(L, s, hasTime, "", defaultHours: 2);
            L("SUMMARY:" + Esc($"{m.Title}{(m.Status == "cancelled" ? ctx.T("verein.ical.cancelled") : "")}"));
            if (m.Place.Length > 0) L("LOCATION:" + Esc(m.Place));
            if (m.Agenda.Length > 0) L("DESCRIPTION:" + Esc(ctx.T("verein.ical.agenda") + "\n" + m.Agenda));
            if (b.Length > 0) L("URL:" + b + "/mitglied/sitzungen/" + m.Id);
            if (m.Status == "cancelled") L("STATUS:CANCELLED");
            L("END:VEVENT");
        }

        L("END:VCALENDAR");
        // A download name turns the result into a file attachment; otherwise it is served as text,
        // privately cacheable for 900 seconds.
        if (download is not null)
            return PluginResult.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/calendar; charset=utf-8", download);
        return PluginResult.Text(sb.ToString(), "text/calendar; charset=utf-8").WithHeader("Cache-Control", "private, max-age=900");
    }

    private static void Times(Action<string> L, DateTime start, bool hasTime, string? ends, int defaultHours)
    {
        bool hasEnd = V.TryParse(ends, out var e, out bool endHasTime);
        // The end counts as whole-day when it is missing, has no time, or falls exactly at
        // midnight.
        bool whole = !hasEnd || !endHasTime || e.TimeOfDay == TimeSpan.Zero;
        // An untimed start, or a midnight start with a whole-day end, gives an all-day entry.
        if (!hasTime || (start.TimeOfDay == TimeSpan.Zero && whole))
        {
            // DTEND is exclusive: an entry from day 1 to day 3 gets DTEND day 4, and an end before
            // the start collapses to a one-day entry.
            var last = hasEnd && e.Date >= start.Date ? e.Date : start.Date;   // „bis 23:59" oder derselbe Tag → am letzten Tag enden
            L("DTSTART;VALUE=DATE:" + start.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            L("DTEND;VALUE=DATE:" + last.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            return;
        }
        static DateTime Utc(DateTime local)
        {
            // Lokale Ortszeit als Unspecified behandeln. Im Frühling fehlt z. B. 02:30
            // — solche Zeiten werden um eine Stunde verschoben.
            var u = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            // A local time that does not exist in the zone is moved one hour forward before
            // conversion.
            if (V.Zone.IsInvalidTime(u)) u += TimeSpan.FromHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(u, V.Zone);
        }
        var s = Utc(start);
        // A timed start with a whole-day end more than one day later ends at midnight after the
        // end date; a later timed end is used as given; otherwise the default applies. For
        // example, a start at 18:00 with an end at 17:00 the same day ends at 20:00 local.
        var endUtc = hasEnd && whole && e.Date > start.Date.AddDays(1) ? Utc(e.Date.AddDays(1))
            : hasEnd && endHasTime && e > start ? Utc(e)
            : s.AddHours(defaultHours);
        L("DTSTART:" + s.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        L("DTEND:" + endUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
    }

    private static string Esc(string s)
    {
        var sb = new StringBuilder();
        // CRLF is normalised first so it becomes a single \n escape; a lone CR, tabs and other
        // control characters are dropped.
        foreach (var c in (s ?? "").Replace("\r\n", "\n"))
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case ';': sb.Append("\\;"); break;
                case ',': sb.Append("\\,"); break;
                case '\n': sb.Append("\\n"); break;
                default: if (!char.IsControl(c)) sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>RFC 5545 §3.1: Zeilen höchstens 75 Oktetten, Fortsetzung mit Leerzeichen — nicht mitten in einem Zeichen.</summary>
    private static string Fold(string line)
    {
        // Lines of up to 75 octets are returned unchanged.
        if (Encoding.UTF8.GetByteCount(line) <= 75) return line;
        var sb = new StringBuilder();
        int n = 0;
        // Iterating runes keeps multi-byte characters and surrogate pairs whole across a break.
        foreach (var r in line.EnumerateRunes())
        {
            int len = r.Utf8SequenceLength;
            // The first segment holds at most 74 octets; each continuation line counts its leading
            // space as one octet.
            if (n + len > 74) { sb.Append("\r\n "); n = 1; }
            sb.Append(r.ToString());
            n += len;
        }
        return sb.ToString();
    }
}
