/*
 * Merges events, meetings, birthdays and joining anniversaries into one sorted list of CalItem
 * records for a date range, then renders that list in two ways. Items filters and projects the
 * four sources. The admin page passes the list to a schedule as a JSON array in a data attribute,
 * beside a plain list of up to 30 upcoming entries. The member page builds a month grid and an
 * agenda list on the server. The type comes from the "typ" query value and the month from "monat",
 * and every link built here carries both. Days are compared as ordinal "yyyy-MM-dd" strings, which
 * orders correctly only because of that fixed-width format.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// Der Vereinskalender im CMS. Seine Eintraege sind die Daten von
/// Veranstaltungen / Sitzungen / Geburtstagen / Eintritten, gerechnet aus
/// den jeweiligen Spalten.
/// </summary>
internal static class VereinCalendar
{
    /// <summary>
    /// The four type keys are also the "typ" query values, the "t-" CSS class suffix in the grid
    /// and the JSON id prefix, so renaming one changes URLs and styling hooks.
    /// </summary>
    public const string Event = "termine";
    public const string Meeting = "sitzungen";
    public const string Birthday = "geburtstage";
    public const string Entry = "eintritte";

    /// <summary>Pfad der Admin-Unterseite.</summary>
    public const string AdminPath = "calendar";

    /// <summary>
    /// This order sets the tab and chip order after the leading "all" entry.
    /// </summary>
    public static readonly string[] Types = [Event, Meeting, Birthday, Entry];

    /// <summary>
    /// Any value that is not exactly one of Types, including a missing parameter, becomes "", which
    /// Items treats as all types.
    /// </summary>
    public static string TypeOf(IPluginContext ctx)
        => Types.Contains(ctx.Request.Q("typ")) ? ctx.Request.Q("typ") : "";

    /// <summary>
    /// "" and any unknown key fall through to the "all" label, which is why both tab rows use ""
    /// for the unfiltered view.
    /// </summary>
    public static string TypeLabel(IPluginContext ctx, string type) => type switch
    {
        Event => ctx.T("verein.cal.type.events"),
        Meeting => ctx.T("verein.cal.type.meetings"),
        Birthday => ctx.T("verein.cal.type.birthdays"),
        Entry => ctx.T("verein.cal.type.entries"),
        _ => ctx.T("verein.cal.type.all"),
    };

    /// <summary>
    /// Unlike TypeLabel there is no "all" case, so any unrecognised type is labelled as an entry.
    /// </summary>
    private static string OneLabel(IPluginContext ctx, string type) => type switch
    {
        Event => ctx.T("verein.cal.one.event"),
        Meeting => ctx.T("verein.cal.one.meeting"),
        Birthday => ctx.T("verein.cal.one.birthday"),
        _ => ctx.T("verein.cal.one.entry"),
    };

    /// <summary>Ein Tag eines festen Datums auf ein anderes Jahr. 29. Feb →
    /// 28. Feb in einem Nichtschaltjahr.</summary>
    internal static DateTime? OnYear(string date, int year)
    {
        // Only the first ten characters are parsed, so a stored value with a time part still
        // works; a shorter or unparseable value gives null and the caller skips that person.
        if (date.Length < 10 || !DateTime.TryParseExact(date[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return null;
        // Example: born 2000-02-29, OnYear for 2023 gives 2023-02-28 and for 2024 gives
        // 2024-02-29.
        return new DateTime(year, d.Month, d.Month == 2 && d.Day == 29 && !DateTime.IsLeapYear(year) ? 28 : d.Day);
    }

    /// <summary>Alle Eintraege eines Bereichs, sortiert nach Tag, Uhrzeit
    /// und Titel.</summary>
    internal static List<CalItem> Items(IPluginContext ctx, string type, DateTime from, DateTime to,
        IEnumerable<Event> events, IEnumerable<Meeting> meetings, IEnumerable<Person> birthdays,
        IEnumerable<Person> entries, Func<Event, string> eventUrl, Func<Meeting, string> meetingUrl,
        Func<Person, string> personUrl)
    {
        var items = new List<CalItem>();
        // Both bounds become fixed-width strings so In can compare ordinally; the range is
        // inclusive at both ends.
        var f = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var t = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // An entry is kept if it starts on or before the range end and its last day is on or after
        // the range start, so one that starts before the range but runs into it still shows.
        // Example: range 2024-03-01..2024-03-31, day 2024-02-28, last 2024-03-02 passes.
        bool In(string day, string last) => string.CompareOrdinal(day, t) <= 0
            && string.CompareOrdinal(last.Length >= 10 ? last[..10] : day, f) >= 0;

        if (type is "" or Event)
            foreach (var e in events)
            {
                // Events whose start V.TryParse rejects are dropped, not shown with a guessed
                // date.
                if (!V.TryParse(e.Starts, out _, out _)) continue;
                // Ends is used only if its date is not before the start day; otherwise the event
                // counts as a single day.
                var last = e.Ends.Length >= 10 && string.CompareOrdinal(e.Ends[..10], e.Day) >= 0 ? e.Ends : e.Day;
                if (!In(e.Day, last)) continue;
                // Draft wins over non-public; a public, non-draft event gets an empty note, which
                // Json relies on when choosing the tone.
                var note = e.Draft ? ctx.T("verein.cal.draft") : e.Public ? "" : ctx.T("verein.cal.internal");
                items.Add(new CalItem(Event, e.Starts, e.Ends, e.Title, e.Place, eventUrl(e), e.Cancelled, false, note));
            }
        if (type is "" or Meeting)
            foreach (var m in meetings)
            {
                if (!V.TryParse(m.Starts, out _, out _)) continue;
                // Meetings carry no end, so the start day is both first and last day; a start
                // shorter than ten characters is used whole.
                var day = m.Starts.Length >= 10 ? m.Starts[..10] : m.Starts;
                if (!In(day, day)) continue;
                // Meeting cancellation comes from the Status string, and End stays empty, so a
                // meeting never spans days.
                items.Add(new CalItem(Meeting, m.Starts, "", m.Title, m.Place, meetingUrl(m), m.Status == "cancelled", false, ""));
            }
        // Each year in the range gets its own anniversary, because the admin range covers several
        // years; the dates from OnYear are then checked against from and to.
        for (var year = from.Year; year <= to.Year; year++)
        {
            if (type is "" or Birthday)
                foreach (var p in birthdays)
                {
                    var d = OnYear(p.Born, year);
                    if (d is null || d < from.Date || d > to.Date) continue;
                    // OnYear succeeded, so Born has at least four leading digits here. Age zero or
                    // below, a birth year on or after this year, is skipped. Round ages are
                    // highlighted: born 1984, year 2024 gives 40, highlighted.
                    var age = year - int.Parse(p.Born[..4], CultureInfo.InvariantCulture);
                    if (age <= 0) continue;
                    items.Add(new CalItem(Birthday, d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "",
                        ctx.T("verein.cal.birthdayOf", p.Name, age), "", personUrl(p), false, age % 10 == 0, ""));
                }
            if (type is "" or Entry)
                foreach (var p in entries)
                {
                    var d = OnYear(p.Joined, year);
                    if (d is null || d < from.Date || d > to.Date) continue;
                    var yearsIn = year - int.Parse(p.Joined[..4], CultureInfo.InvariantCulture);
                    // The joining year gives yearsIn 0 and the "joined" label; years before
                    // joining are skipped.
                    if (yearsIn < 0) continue;
                    var label = yearsIn == 0
                        ? ctx.T("verein.cal.joined", p.Name)
                        : ctx.T("verein.cal.yearsIn", p.Name, yearsIn);
                    // Highlighted at 10, 20, 30 and so on, and at 25; the joining year itself
                    // never is.
                    items.Add(new CalItem(Entry, d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "", label, "", personUrl(p), false,
                        yearsIn > 0 && (yearsIn % 10 == 0 || yearsIn == 25), ""));
                }
        }
        // Ordinal order on Time puts an empty time before any clock time on the same day; only
        // titles use the current culture.
        return items.OrderBy(i => i.Day, StringComparer.Ordinal)
            .ThenBy(i => i.Time, StringComparer.Ordinal)
            .ThenBy(i => i.Title, StringComparer.CurrentCulture).ToList();
    }

    // ----- Admin-Seite -----

    public static async Task<PluginResult> AdminAsync(IPluginContext ctx, CancellationToken ct)
    {
        var type = TypeOf(ctx);
        var store = new VereinStore(ctx.Data);
        var now = V.Local(DateTime.UtcNow);
        var today = now.Date;
        // Fixed window from 1 January of last year to 31 December two years ahead: today
        // 2025-06-10 gives 2024-01-01..2027-12-31.
        var from = new DateTime(today.Year - 1, 1, 1);
        var to = new DateTime(today.Year + 2, 12, 31);
        // Only active people count; birthdays include children, anniversaries exclude them, and
        // person links go to the children or members page accordingly.
        var people = (await store.PeopleAsync(ct)).Where(p => p.Active).ToList();
        var items = Items(ctx, type, from, to, await store.EventsAsync(ct), await store.MeetingsAsync(ct), people,
            people.Where(p => !p.Child),
            e => "/admin/p/verein/events/" + e.Id,
            m => "/admin/p/verein/meetings/" + m.Id,
            p => "/admin/p/verein/" + (p.Child ? "children/" : "members/") + p.Id);

        var json = new JsonArray();
        // The running counter gives every JSON entry a unique id such as "termine-3", since the
        // same type can occur many times.
        var n = 0;
        foreach (var i in items) json.Add(Json(ctx, i, ++n));
        var upcoming = new StringBuilder("<ul>");
        // Upcoming means starting today or later by Day, so a multi-day event that began yesterday
        // is not listed; the list keeps the sorted order and stops at 30.
        foreach (var i in items.Where(i => string.CompareOrdinal(i.Day, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0).Take(30))
            upcoming.Append("<li><a href=\"").Append(V.H(i.Url)).Append("\">")
                .Append(V.H(V.Date(ctx, i.Day) + " · " + i.Title)).Append("</a></li>");
        upcoming.Append("</ul>");
        // The data attributes set the initial view, available views, start date, locale and
        // empty-state texts; the full item list is serialised into data-events.
        var html = $"""<section class="mat-schedule verein-cal" data-schedule data-view="month" data-views="month agenda week" data-agenda="month" data-week-numbers data-date="{today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" data-locale="{(V.En(ctx) ? "en-GB" : "de-DE")}" aria-label="{V.H(ctx.T("verein.cal.title"))}" data-empty-title="{V.H(ctx.T("verein.cal.emptyTitle"))}" data-empty="{V.H(ctx.T("verein.cal.emptyText"))}" data-events="{V.H(json.ToJsonString())}">{upcoming}</section>""";
        // The public feed address is this origin plus a fixed path; the button below leads to the
        // other feeds.
        var origin = VereinMail.Origin(ctx);
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, ctx.T("verein.cal.title"),
                Ui.Button(ctx.T("verein.cal.newEvent"), "/admin/p/verein/events/new", UiButtonKind.Primary, "ti-calendar-plus", true)),
            // Typ-Filter als Reiter.
            Ui.Tabs([..new[] { "" }.Concat(Types).Select(x =>
                Ui.Tab(TypeLabel(ctx, x), "/admin/p/verein/calendar" + (x.Length > 0 ? "?typ=" + x : ""), x == type))]),
            Ui.Card(Ui.Html(html)),
            // Abo-Adressen der Kalender-Feeds.
            Ui.Card(ctx.T("verein.cal.feeds"),
                Ui.Stack(Ui.Muted(ctx.T("verein.cal.feedsHint")),
                    Ui.KeyValue((ctx.T("verein.cal.feedPublic"), origin + "/verein/termine.ics")),
                    Ui.Button(ctx.T("verein.cal.feedMore"), VereinExport.Url("kalender"), UiButtonKind.Primary, "ti-calendar-plus", true)))),
            ctx.T("verein.cal.title"));
    }

    private static JsonObject Json(IPluginContext ctx, CalItem i, int n)
    {
        // status joins the singular type label and any note, e.g. a draft event shows the type
        // label followed by the draft text.
        var obj = new JsonObject
        {
            ["id"] = i.Type + "-" + n, ["title"] = i.Title, ["start"] = i.Start,
            ["status"] = OneLabel(ctx, i.Type) + (i.Note.Length > 0 ? " · " + i.Note : ""), ["url"] = i.Url,
        };
        // endDateOnly is true when the end does not parse, is not flagged known by V.TryParse, or
        // falls exactly at midnight.
        var endOk = V.TryParse(i.End, out var end, out var endKnown);
        var endDateOnly = !endOk || !endKnown || end.TimeOfDay == TimeSpan.Zero;
        // Timed output is used only when the start has more than ten characters, parses, and
        // either has a time other than midnight or the end has one.
        if (i.Start.Length > 10 && V.TryParse(i.Start, out var start, out var known) && (start.TimeOfDay != TimeSpan.Zero || !endDateOnly))
        {
            // Mit Uhrzeit: Ende als Ortszeit 'YYYY-MM-DDTHH:mm' ohne Zone.
            // Ein mehrtaegiger Termin mit Ende ohne Uhrzeit endet um 23:59
            // seines letzten Tages; ohne brauchbares Ende zwei Stunden spaeter.
            var e = endOk && endDateOnly && end.Date > start.Date.AddDays(1) ? end.Date.AddHours(23).AddMinutes(59)
                : endOk && endKnown && end > start ? end : start.AddHours(2);
            obj["end"] = e.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
        }
        else if (i.Start.Length > 10) // Mitternacht ohne Uhrzeit-Ende: ganztaegig
        {
            // A start at midnight with no timed end is sent as its bare day, i.e. all day.
            obj["start"] = i.Day;
            // An end date is added only when it is later than the start day, so single-day entries
            // have no end.
            if (i.End.Length >= 10 && string.CompareOrdinal(i.End[..10], i.Day) > 0) obj["end"] = i.End[..10];
        }
        // Nur Datum: ein Ende nur bei mehrtaegigen Eintraegen
        else if (i.End.Length >= 10 && string.CompareOrdinal(i.End[..10], i.Day) > 0) obj["end"] = i.End[..10];
        if (i.Place.Length > 0) obj["location"] = i.Place;
        // Tone precedence: cancelled, then draft, then highlighted anniversary, then meeting, then
        // plain. The note is compared with the draft text, so an internal note never gives "warn".
        obj["tone"] = i.Cancelled ? "error" : i.Note.Length > 0 && i.Note == ctx.T("verein.cal.draft") ? "warn"
            : i.Highlight ? "accent" : i.Type == Meeting ? "info" : "plain";
        if (i.Cancelled) obj["note"] = ctx.T("verein.cal.cancelled");
        return obj;
    }

    // ----- Mitglieder-Seite des Plugins -----

    /// <summary>Der angezeigte Monat: der erste Tag des per ?monat=JJJJ-MM
    /// gewaehlten, sonst des aktuellen.</summary>
    public static DateTime MonthOf(IPluginContext ctx)
    {
        var today = V.Local(DateTime.UtcNow);
        // "yyyy-MM" yields the first of that month; a missing or malformed value, or a year
        // outside 1901..2199, falls back to the current month.
        if (DateTime.TryParseExact(ctx.Request.Q("monat"), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m)
            && m.Year is > 1900 and < 2200)
            return m;
        return new DateTime(today.Year, today.Month, 1);
    }

    /// <summary>HTML der Mitgliederansicht: Typ-Filter, Monatsnavigation,
    /// Monatsraster und Liste.</summary>
    public static string MemberHtml(IPluginContext ctx, string basePath, IReadOnlyList<string> types, string type,
        DateTime month, bool list, IReadOnlyList<CalItem> items, string feedHtml)
    {
        // Each link keeps the current month, type and view unless overridden; null parts are
        // dropped and the rest joined with "&amp;" for use in attributes. t "" beats the current
        // type, so the "all" chip omits typ. Example: previous month, type sitzungen, list view
        // gives "?monat=2024-02&amp;typ=sitzungen&amp;ansicht=liste".
        string Nav(string? t = null, DateTime? m = null, bool? asList = null) => basePath + "?"
            + string.Join("&amp;", new List<string?> { "monat=" + (m ?? month).ToString("yyyy-MM", CultureInfo.InvariantCulture), (t ?? type) is { Length: > 0 } typ ? "typ=" + typ : null, asList ?? list ? "ansicht=liste" : null }.OfType<string>());

        var bar = new StringBuilder("<div class=\"vm-cal\"><nav class=\"vm-chips-row vm-cal-types\" aria-label=\""
            + V.H(ctx.T("verein.cal.filter")) + "\">");
        // Chips come from the caller's types, so this page may offer fewer types than the admin
        // tabs.
        foreach (var t in new[] { "" }.Concat(types))
            bar.Append($"<a href=\"{Nav(t)}\"{(t == type ? " class=\"on\" aria-current=\"page\"" : "")}>{V.H(TypeLabel(ctx, t))}</a>");
        var title = V.MonthNames(ctx)[month.Month - 1] + " " + month.Year;
        var now = V.Local(DateTime.UtcNow);
        bar.Append("</nav><div class=\"vm-cal-head\"><div class=\"vm-cal-nav\">"
            + $"<a class=\"vm-btn ghost small\" href=\"{Nav(null, month.AddMonths(-1))}\" aria-label=\"{V.H(ctx.T("verein.cal.prev"))}\"><i class=\"ti ti-chevron-left\" aria-hidden=\"true\"></i></a>"
            + $"<h2>{V.H(title)}</h2>"
            + $"<a class=\"vm-btn ghost small\" href=\"{Nav(null, month.AddMonths(1))}\" aria-label=\"{V.H(ctx.T("verein.cal.next"))}\"><i class=\"ti ti-chevron-right\" aria-hidden=\"true\"></i></a>");
        // The jump-to-current-month link appears only when another month is shown.
        if (month.Year != now.Year || month.Month != now.Month)
            bar.Append($"<a class=\"vm-btn ghost small\" href=\"{Nav(null, new DateTime(now.Year, now.Month, 1))}\">{V.H(ctx.T("verein.cal.today"))}</a>");
        bar.Append("</div><nav class=\"vm-tabs\" aria-label=\"" + V.H(ctx.T("verein.cal.view")) + "\">"
            + $"<a href=\"{Nav(asList: false)}\"{(list ? "" : " class=\"on\" aria-current=\"page\"")}>{V.H(ctx.T("verein.cal.month"))}</a>"
            + $"<a href=\"{Nav(asList: true)}\"{(list ? " class=\"on\" aria-current=\"page\"" : "")}>{V.H(ctx.T("verein.cal.list"))}</a></nav></div>");
        // The grid appears only in month view; the list markup is emitted in both views and only
        // the "is-list" class differs.
        if (!list) bar.Append(Grid(ctx, month, items));
        bar.Append("<div class=\"vm-cal-list").Append(list ? " is-list" : "").Append("\">").Append(ListHtml(ctx, items)).Append("</div>");
        return bar.Append(feedHtml).Append("</div>").ToString();
    }

    /// <summary>
    /// Headers start on Monday to match the grid's Monday start.
    /// </summary>
    private static readonly string[] DowDe = ["Mo", "Di", "Mi", "Do", "Fr", "Sa", "So"];
    private static readonly string[] DowEn = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    private static string Grid(IPluginContext ctx, DateTime month, IReadOnlyList<CalItem> items)
    {
        var today = V.Today;
        // Je Tag die Eintraege, deren Laufzeit ihn beruehrt.
        var byDay = items.SelectMany(i => DaysOf(i).Select(d => (d, i))).GroupBy(x => x.Item1)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Item2).ToList());
        // (DayOfWeek + 6) % 7 counts days since Monday, Sunday giving 6. Example: 2024-05-01 is a
        // Wednesday, 2 days back gives 2024-04-29.
        var start = month.AddDays(-(((int)month.DayOfWeek + 6) % 7)); // Montag
        // Days from that Monday to the next month's first, rounded up to whole weeks: 2024-04-29
        // to 2024-06-01 is 33 days, so 5 rows and 35 cells ending 2024-06-02.
        var cells = (int)Math.Ceiling((month.AddMonths(1) - start).TotalDays / 7) * 7;
        var sb = new StringBuilder($"<div class=\"vm-cal-grid\" role=\"table\" aria-label=\"{V.H(V.MonthNames(ctx)[month.Month - 1] + " " + month.Year)}\"><div class=\"vm-cal-row vm-cal-dow\" role=\"row\">");
        foreach (var dow in V.En(ctx) ? DowEn : DowDe) sb.Append("<span role=\"columnheader\">").Append(dow).Append("</span>");
        sb.Append("</div>");
        for (var c = 0; c < cells; c++)
        {
            // Since cells is a multiple of 7, every row opened here is closed at c % 7 == 6.
            if (c % 7 == 0) sb.Append("<div class=\"vm-cal-row\" role=\"row\">");
            var day = start.AddDays(c);
            var key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Days of neighbouring months get "out"; the current day gets "today".
            sb.Append("<div class=\"vm-cal-day").Append(day.Month != month.Month ? " out" : "")
                .Append(key == today ? " today" : "").Append("\" role=\"cell\"><span class=\"vm-cal-num\">")
                .Append(day.Day).Append("</span>");
            if (byDay.TryGetValue(key, out var dayItems))
                foreach (var i in dayItems)
                    sb.Append("<a class=\"vm-cal-item t-").Append(i.Type)
                        .Append(i.Cancelled ? " is-cancelled" : "")
                        .Append(i.Highlight ? " is-round" : "").Append("\" href=\"")
                        .Append(V.H(i.Url)).Append("\" title=\"")
                        .Append(V.H(OneLabel(ctx, i.Type)) + ": " + V.H(i.Title) + (i.Time.Length > 0 ? ", " + V.H(i.Time) : "") + (i.Place.Length > 0 ? " · " + V.H(i.Place) : ""))
                        .Append("\">").Append(Icon(i.Type)).Append(i.Time.Length > 0 && i.Day == key ? "<b>" + i.Time + "</b> " : "").Append(V.H(i.Title)).Append("</a>");
            sb.Append("</div>");
            if (c % 7 == 6) sb.Append("</div>");
        }
        return sb.Append("</div>").ToString();
    }

    /// <summary>Jeder Tag, an dem ein Eintrag stattfindet, bis zum Endtag und
    /// hoechstens 62 Folgetage.</summary>
    private static IEnumerable<string> DaysOf(CalItem i)
    {
        // The start day is always yielded; nothing more follows when the end is missing or not
        // after it.
        yield return i.Day;
        if (i.End.Length < 10 || string.CompareOrdinal(i.End[..10], i.Day) <= 0) yield break;
        if (!DateTime.TryParseExact(i.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || !DateTime.TryParseExact(i.End[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last))
            yield break;
        // Endet ein Termin mit Uhrzeit um Mitternacht des Folgetags, zaehlt
        // der Folgetag nicht mit.
        if (i.Start.Length >= 16 && i.Start[11..16] != "00:00" && last == d.AddDays(1)
            && (i.End.Length < 16 || i.End[11..16] == "00:00")) yield break;
        // At most 62 further days, so one item fills at most 63 cells.
        for (var n = 1; n <= 62 && d.AddDays(n) <= last; n++) yield return d.AddDays(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unknown types get the event icon; the trailing space separates the icon from the text.
    /// </summary>
    private static string Icon(string type) => "<i class=\"ti ti-"
        + (type switch { Meeting => "users-group", Birthday => "cake", Entry => "award", _ => "calendar-event" }) + "\" aria-hidden=\"true\"></i> ";

    private static string ListHtml(IPluginContext ctx, IReadOnlyList<CalItem> items)
    {
        // An empty list shows only the empty-month message, not an empty agenda.
        if (items.Count == 0) return "<p class=\"vm-muted\">" + V.H(ctx.T("verein.cal.emptyMonth")) + "</p>";
        var sb = new StringBuilder("<div class=\"vm-agenda\">");
        foreach (var i in items)
        {
            // Only the first and third parts of the badge are used.
            var (day, _, weekday) = V.Badge(ctx, i.Day);
            // The type label always comes first, then time, place and cancellation when present,
            // joined with " · ".
            var meta = new List<string> { OneLabel(ctx, i.Type) };
            if (i.Time.Length > 0) meta.Add(i.Time);
            if (i.Place.Length > 0) meta.Add(i.Place);
            if (i.Cancelled) meta.Add(ctx.T("verein.cal.cancelled"));
            sb.Append("<div class=\"vm-agenda-row").Append(i.Cancelled ? " is-cancelled" : "").Append("\"><a class=\"vm-agenda-main\" href=\"").Append(V.H(i.Url)).Append("\"><span class=\"vm-date sm\"><b>")
                .Append(V.H(day)).Append("</b><em>").Append(V.H(weekday)).Append("</em></span><span class=\"vm-agenda-text\"><strong>")
                .Append(Icon(i.Type)).Append(V.H(i.Title)).Append("</strong><small>").Append(V.H(string.Join(" · ", meta))).Append("</small></span></a></div>");
        }
        return sb.Append("</div>").ToString();
    }
}
