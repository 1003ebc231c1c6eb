/*
 * Assembles the club admins' start page and a small home-page card from the data that VereinStore
 * returns. PageAsync loads people, documents, answers, events, replies, pending uploads and
 * meetings once, works out counts and lists from them, and lays these out as a stats strip, a
 * quick-add card and two columns. The calendar logic sits in static helpers: NextBirthday works on
 * a single date, Birthdays and Anniversaries filter and sort people, and When turns a day into
 * relative text. CardAsync reuses UpcomingAsync and Birthdays with smaller limits.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>Editor-Leitstand des Vereins unter /admin/p/verein.</summary>
public static class VereinDashboard
{
    /// <summary>
    /// Base path for every link. Targets are appended with no leading slash, so the trailing slash
    /// here is required.
    /// </summary>
    private static string R => "/admin/p/verein/";

    /// <summary>Der nächste Geburtstag ab <paramref name="today"/> sowie das Alter, das man dann wird.
    /// Der 29. Februar fällt in Nichtschaltjahren auf den 28. Februar. Reine Funktion: getrennt von
    /// der Datenabfrage, damit die Kalenderlogik mit festem "Heute" gegen Datumsgrenzen prüfbar ist.</summary>
    internal static (DateTime When, int Age)? NextBirthday(string born, DateTime today)
    {
        // Only the first ten characters are parsed, so extra characters after a yyyy-MM-dd date
        // are ignored. Shorter or unparseable values give null, and callers drop those people.
        if (born.Length < 10 ||
            !DateTime.TryParseExact(born[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var b)) return null;
        // Example: someone born 2000-02-29 has On(2025) return 2025-02-28, while On(2028) returns
        // 2028-02-29.
        DateTime On(int year) => new(year, b.Month, b.Month == 2 && b.Day == 29 && !DateTime.IsLeapYear(year) ? 28 : b.Day);
        var t = On(today.Year);
        // A birthday that falls today is kept and not pushed to next year. Example: born
        // 1990-03-01 with today 2025-03-02 gives 2026-03-01 and age 36, because the age is the
        // target year minus the birth year.
        if (t < today.Date) t = On(today.Year + 1);
        return (t, t.Year - b.Year);
    }

    /// <summary>Geburtstage der nächsten <paramref name="days"/> Tage je aktivem Menschen.</summary>
    internal static List<(Person Who, DateTime When, int Age)> Birthdays(IEnumerable<Person> people, int days)
    {
        // Today is fixed once, so every person is measured against the same day.
        var today = V.Local(DateTime.UtcNow).Date;
        return people.Where(p => p.Active)
            .Select(p => (P: p, Next: NextBirthday(p.Born, today)))
            .Where(x => x.Next is var (w, _) && (w - today).TotalDays < days)
            .Select(x => (x.P, x.Next!.Value.When, x.Next!.Value.Age))
            .OrderBy(x => x.When).ToList();
    }

    /// <summary>"Eintritte": jährlich wiederkehrende runde Jubiläen (10, 20, 30 … 25.).</summary>
    internal static List<(Person Who, int Years, string Since)> Anniversaries(IEnumerable<Person> people)
    {
        // Only calendar years count, and the month and day of Joined are ignored. Someone who
        // joined 2015-12-31 shows as 10 years for the whole of 2025.
        var year = V.Local(DateTime.UtcNow).Year;
        return people.Where(p => p.Active && p.Joined.Length >= 4 && int.TryParse(p.Joined[..4], out _))
            .Select(p => (P: p, Years: year - int.Parse(p.Joined[..4], System.Globalization.CultureInfo.InvariantCulture), p.Joined))
            .Where(x => x.Years > 0 && (x.Years % 10 == 0 || x.Years == 25))
            .OrderByDescending(x => x.Years).ToList();
    }

    /// <summary>
    /// A difference of 1 day gives the tomorrow text and 0 gives the today text. Any other
    /// difference, including a negative one, falls through to the formatted yyyy-MM-dd date.
    /// </summary>
    private static string When(IPluginContext ctx, DateTime day)
    {
        var n = (day - V.Local(DateTime.UtcNow).Date).Days;
        return n == 1 ? ctx.T("verein.dash.tomorrow") : n == 0 ? ctx.T("verein.dash.today") : V.Date(ctx, day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    }

    public static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var board = VereinSettings.BoardList(ctx);
        var all = await store.PeopleAsync(ct);
        // People keeps only active members, for the stats, confirmations, birthdays and jubilees.
        // All is still used for event invitees and the newest list.
        var people = all.Where(p => p.Active).ToList();

        var docs = await store.DocsAsync(false, ct);
        var answers = await store.AllAnswersAsync(ct);
        // Counts missing confirmations per person and document. One person who has not answered
        // three documents adds 3.
        long open = 0;
        foreach (var d in docs)
        {
            // Answers are scanned again for each document, so the cost grows with documents times
            // answers.
            var done = answers.Where(a => a.DocId == d.Id).Select(a => a.MemberId).ToHashSet();
            open += VereinStore.Audience(people, d.Audience, board).Count(p => !done.Contains(p.MemberId));
        }

        var upcoming = await store.UpcomingAsync(V.Today, false, 6, ct);
        var replies = await store.AllRepliesAsync(ct);
        var pending = await VereinAdmin.PendingUploadsAsync(store, ct);
        var meetings = await store.MeetingsAsync(ct);
        // Picks the earliest planned meeting dated today or later. The ordinal string comparison
        // of date prefixes, and OrderBy on Starts, match date order only while both are
        // zero-padded yyyy-MM-dd text.
        var next = meetings
            .Where(m => m.Status == "planned" && string.CompareOrdinal(
                m.Starts.Length >= 10 ? m.Starts[..10] : m.Starts, V.Today) >= 0)
            .OrderBy(m => m.Starts).FirstOrDefault();
        var birthdays = Birthdays(people, 30);
        var jubilees = Anniversaries(people);
        // Includes inactive people. Entries without Created are skipped, and only the five most
        // recent are shown.
        var newest = all.Where(p => p.Created is not null).OrderByDescending(p => p.Created).Take(5).ToList();

        // Entries may be null where a card has nothing to show.
        var left = new List<UiNode?>();
        left.Add(Ui.Card(ctx.T("verein.dash.nextEvents"),
            upcoming.Count == 0 ? Ui.Empty(ctx.T("verein.dash.nothing")) : Ui.Table(
                [Ui.Column(ctx.T("verein.dash.col.event")), Ui.Column(ctx.T("verein.dash.col.whenWhere")),
                Ui.Column(ctx.T("verein.dash.col.participation"))],
                upcoming.Select(e =>
                {
                    // A member with several replies to one event keeps the first in list order.
                    // Grouping first keeps ToDictionary from throwing on duplicate member ids.
                    var mine = replies.Where(r => r.EventId == e.Id).GroupBy(r => r.MemberId)
                        .ToDictionary(g => g.Key, g => g.First().Answer);
                    // Invitees come from all people, not only active ones, and only when the event
                    // asks for replies.
                    var asked = e.Ask ? VereinStore.Asked(all, e, board).ToList() : [];
                    // Open counts invitees with no reply at all. A "no" counts neither as yes nor
                    // as open, and the badge turns red as soon as anyone is open.
                    var open = asked.Count(p => !mine.ContainsKey(p.MemberId));
                    return Ui.Row(
                        Ui.Inline(Ui.Link(e.Title, R + "events/" + e.Id), e.Public ? null : Ui.Badge(ctx.T("verein.dash.internal"), UiTone.Warning)),
                        V.When(ctx, e.Starts, true) + (e.Place.Length > 0 ? " · " + e.Place : ""),
                        e.Ask ? Ui.Badge(ctx.T("verein.dash.inOpen", asked.Count(p => mine.TryGetValue(p.MemberId, out var a) && a == "yes"), open),
                                 open > 0 ? UiTone.Danger : UiTone.Success) : Ui.Muted("–"));
                })),
            Ui.Button(ctx.T("verein.dash.allEvents"), R + "events")));
        // The meeting card is left out when no upcoming planned meeting exists. The invitation row
        // shows the not-sent text while InvitedAt is null.
        left.Add(next is null ? null : Ui.Card(ctx.T("verein.dash.nextMeeting"), Ui.KeyValue(
                (ctx.T("verein.dash.what"), next.Title),
                (ctx.T("verein.dash.when"), V.When(ctx, next.Starts, true)),
                (ctx.T("verein.dash.where"), next.Place.Length > 0 ? next.Place : "–"),
                (ctx.T("verein.dash.invitation"), next.InvitedAt is null ? ctx.T("verein.dash.notSent") : ctx.T("verein.dash.sentAt", V.Stamp(ctx, next.InvitedAt)))),
            Ui.Button(ctx.T("verein.dash.open"), R + "meetings/" + next.Id)));

        var right = new List<UiNode?>();
        // Capped at 12 rows in date order. Children link to the children path.
        right.Add(Ui.Card(ctx.T("verein.dash.birthdays"),
            birthdays.Count == 0 ? Ui.Muted(ctx.T("verein.dash.noBirthdays")) : Ui.Table(
                [Ui.Column(ctx.T("verein.dash.col.who")), Ui.Column(ctx.T("verein.dash.col.when")), Ui.Column(ctx.T("verein.dash.col.age"), numeric: true)],
                birthdays.Take(12).Select(b => Ui.Row(
                    Ui.Link(b.Who.Name, R + (b.Who.Child ? "children/" : "members/") + b.Who.Id), When(ctx, b.When), b.Age.ToString(System.Globalization.CultureInfo.InvariantCulture))))));

        // The title carries the current year, and rows run from most years to fewest, capped at
        // 12.
        right.Add(jubilees.Count == 0 ? null : Ui.Card(ctx.T("verein.dash.jubilees", V.Local(DateTime.UtcNow).Year.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Ui.Table([Ui.Column(ctx.T("verein.dash.col.who")), Ui.Column(ctx.T("verein.dash.col.years"), numeric: true), Ui.Column(ctx.T("verein.dash.col.since"))],
                jubilees.Take(12).Select(j => Ui.Row(Ui.Link(j.Who.Name, R + "members/" + j.Who.Id), j.Years.ToString(System.Globalization.CultureInfo.InvariantCulture), V.Date(ctx, j.Since))))));

        right.Add(newest.Count == 0 ? null : Ui.Card(ctx.T("verein.dash.newest"),
            Ui.Stack(newest.Select(p => Ui.Inline(Ui.Link(p.Name, R + (p.Child ? "children/" : "members/") + p.Id),
                p.Child ? Ui.Badge(ctx.T("verein.dash.child"), UiTone.Warning) : null, Ui.Muted(V.Day(ctx, p.Created)))).ToArray())));

        // The member stat notes children and passive members only when their counts are nonzero.
        // For example, 1 child and 3 passive give child1 plus passive(3) joined by a comma. When
        // both are zero the note is null. The no-access stat counts active non-children without an
        // account.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(act: [Ui.Button(ctx.T("verein.dash.openArea"), "/mitglied", UiButtonKind.Secondary, "ti-external-link")], title: VereinSettings.Club(ctx)),
            Ui.Stats(
                Ui.Stat(ctx.T("verein.dash.members"), people.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new[] { people.Count(p => p.Child) is var c && c > 0 ? c == 1 ? ctx.T("verein.dash.child1") : ctx.T("verein.dash.children", c) : null,
                            people.Count(p => p.Passive) is var pa && pa > 0 ? ctx.T("verein.dash.passive", pa) : null }.Where(x => x != null).ToList() is { Count: > 0 } v
                        ? ctx.T("verein.dash.ofWhich", string.Join(", ", v)) : null, href: R + "members"),
                Ui.Stat(ctx.T("verein.dash.noAccess"), people.Count(p => !p.Child && !p.HasAccount).ToString(System.Globalization.CultureInfo.InvariantCulture), href: R + "members?tab=ohne-zugang"),
                Ui.Stat(ctx.T("verein.dash.openConfirmations"), open.ToString(System.Globalization.CultureInfo.InvariantCulture), tone: open > 0 ? UiTone.Danger : UiTone.Success, href: R + "docs"),
                Ui.Stat(ctx.T("verein.dash.uploadsWaiting"), pending.ToString(System.Globalization.CultureInfo.InvariantCulture), tone: pending > 0 ? UiTone.Danger : UiTone.Muted, href: R + "uploads?status=offen")),
            Ui.Card(ctx.T("verein.dash.quickAdd"), Ui.Inline(
                Ui.Button(ctx.T("verein.dash.add.member"), R + "members/new", UiButtonKind.Primary, "ti-user-plus", false),
                Ui.Button(ctx.T("verein.dash.add.child"), R + "children/new", UiButtonKind.Secondary, "ti-mood-kid", false),
                Ui.Button(ctx.T("verein.dash.add.doc"), R + "docs/new", UiButtonKind.Secondary, "ti-file-plus", false),
                Ui.Button(ctx.T("verein.dash.add.meeting"), R + "meetings/new", UiButtonKind.Secondary, "ti-users-group", false),
                Ui.Button(ctx.T("verein.dash.add.event"), R + "events/new", UiButtonKind.Secondary, "ti-calendar-plus", false))),
            Ui.Columns(left, right)), ctx.T("verein.dash.title"));
    }

    /// <summary>Die Karte (DashboardCard) für die Startseite des Verwaltungsbereichs /admin.</summary>
    public static async Task<DashboardCard?> CardAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        // Fewer events than the page shows, to keep the card short.
        var events = await store.UpcomingAsync(V.Today, false, 4, ct);
        // Gets all people; Birthdays itself drops the inactive ones and keeps an 8-day window.
        var birthdays = Birthdays(await store.PeopleAsync(ct), 8);
        // Returns null, meaning no card, when there are neither events nor birthdays.
        if (events.Count == 0 && birthdays.Count == 0) return null;
        // Event rows come first, followed by at most four birthday rows. Non-public events get the
        // internal badge.
        var rows = events.Select(e => new DashboardRow(e.Title, R + "events/" + e.Id) { Icon = "ti-calendar-event", Meta = V.Date(ctx, e.Starts), Badge = e.Public ? null : ctx.T("verein.dash.internal") })
            .Concat(birthdays.Take(4).Select(b => new DashboardRow(ctx.T("verein.dash.turns", b.Who.Name, b.Age), R + (b.Who.Child ? "children/" : "members/") + b.Who.Id) { Icon = "ti-cake", Meta = When(ctx, b.When) }))
            .ToList();
        return new DashboardCard(ctx.T("verein.dash.cardTitle"), rows) { AllUrl = R + "dashboard", AllLabel = ctx.T("verein.dash.cardAll") };
    }

}
