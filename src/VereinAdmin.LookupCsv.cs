/*
 * Back-office handlers for the association plugin cover picking an event, exporting the member
 * list as CSV, downloading uploads and listing templates. Each async handler loads its records
 * through a fresh VereinStore over ctx.Data and returns a PluginResult, so nothing is shared
 * between calls. EventField prefers a lookup widget that EventLookupAsync feeds 30 items at a
 * time. If the lookup UI types cannot be loaded, it falls back to a plain select. Every CSV cell
 * goes through one quoting rule.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Verein;

public static partial class VereinAdmin
{
    /// <summary>Invariant culture for ids and numbers in URLs, form values and query strings.</summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Fails open: a plain column on the phone is worse presentation, not a broken panel.</summary>
    private static UiColumn NotOnPhone(UiColumn c)
    {
        // OffPhone is a separate, never-inlined method. A missing Phone member then throws inside
        // this try instead of when this method is compiled, and the column comes back unchanged.
        try { return OffPhone(c); } catch (Exception ex) when (ex is MissingMethodException or TypeLoadException) { return c; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static UiColumn OffPhone(UiColumn c) => c with { Phone = false };

    /// <summary>
    /// Strings of up to 36 characters pass through unchanged. A 40-character title becomes its
    /// first 35 characters plus an ellipsis, 36 in all.
    /// </summary>
    private static string Short(string s) => s.Length <= 36 ? s : s[..35] + "…";

    /// <summary>
    /// True only when field status equals exactly "offen". An absent field compares unequal, so the
    /// result is false.
    /// </summary>
    private static bool PendingView(IPluginContext ctx) => ctx.Request.F("status") == "offen";

    private static UiNode EventField(IPluginContext ctx, Event? current, IEnumerable<Event> all)
    {
        try
        {
            // LookupField is never inlined, so a missing lookup type or member throws here, inside
            // the try, and the catch below can react.
            return LookupField(ctx, current);
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or MissingFieldException)
        {
            // Lists at most the 80 newest events. Drafts are hidden except the one currently
            // linked, so an existing link stays selectable.
            var events = all
                .Where(e => !e.Draft || e.Id == current?.Id)
                .OrderByDescending(e => e.Starts).Take(80)
                .Select(e => Ui.Option(e.Id.ToString(Inv), V.Date(ctx, e.Starts) + " " + e.Title));
            // Option "0" means no event. It is preselected when current is null.
            var options = new[] { Ui.Option("0", ctx.T("verein.admin.up.noEvent")) }.Concat(events).ToArray();
            return Ui.Inline(Ui.Select("event", ctx.T("verein.admin.col.event"), (current?.Id ?? 0).ToString(Inv), options),
                Ui.Submit("OK", UiButtonKind.Primary));
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static UiNode LookupField(IPluginContext ctx, Event? current) =>
        Ui.Lookup("event", ctx.T("verein.admin.col.event"), "/admin/p/verein/events/lookup",
                  current is null ? "" : current.Id.ToString(Inv), current is null ? "" : EventText(ctx, current)) with
        { AutoSubmit = true, Placeholder = ctx.T("verein.admin.up.noEvent") };

    private static string EventText(IPluginContext ctx, Event e) => e.Title + " · " + V.Date(ctx, e.Starts);

    /// <summary>Paged 30 a call: an association's archive is unbounded.</summary>
    private static async Task<PluginResult> EventLookupAsync(IPluginContext ctx, CancellationToken ct)
    {
        var today = V.Today;
        // Lowercased because MatchesAll compares each word ordinally with a lowercased search text.
        var query = (ctx.Request.Q("q") ?? "").Trim().ToLowerInvariant();
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // skip is read first and a page above 1 overrides it, so page=3 gives skip 60.
        // NumberStyles.None rejects signs and spaces, so a failed parse leaves skip at 0.
        int.TryParse(ctx.Request.Q("skip"), NumberStyles.None, Inv, out var skip);
        if (int.TryParse(ctx.Request.Q("page"), NumberStyles.None, Inv, out var page) && page > 1) skip = (page - 1) * 30;
        var upcomingOnly = ctx.Request.Q("scope") == "upcoming";

        var all = await new VereinStore(ctx.Data).EventsAsync(ct);
        var matching = all.Where(e => MatchesAll(ctx, words, e)).ToList();
        // Events whose last day is before today count as past, newest first. The rest, today's
        // included, come soonest first. Past events are dropped entirely for scope=upcoming.
        var past = upcomingOnly ? new List<Event>() :
            matching.Where(e => !IsUpcoming(today, e))
                    .OrderByDescending(e => e.Starts).ToList();
        var coming = matching.Where(e => IsUpcoming(today, e))
                             .OrderBy(e => e.Starts).ToList();
        // A page can begin anywhere in PAST + COMING, so both are merged before slicing.
        var merged = past.Select(e => Labelled(ctx, e, false))
            .Concat(coming.Select(e => Labelled(ctx, e, true))).ToList();
        // With 45 past and 20 coming events and skip 30, items 30 to 59 are returned: 15 past and
        // 15 coming. The more flag is 65 > 60, so true. Math.Max keeps a negative skip from
        // reaching Skip.
        return PluginResult.Lookup(merged.Skip(Math.Max(0, skip)).Take(30)
            .Select(t => EventLookupItem(ctx, t)).ToList(), merged.Count > skip + 30);
    }

    /// <summary>Every field of every record.</summary>
    private static async Task<PluginResult> MembersCsvAsync(IPluginContext ctx, CancellationToken ct)
    {
        var people = await new VereinStore(ctx.Data).PeopleAsync(ct);
        // ToDictionary throws if two people share an Id.
        var byId = people.ToDictionary(p => p.Id);
        var fields = VereinSettings.Fields(ctx);
        var head = string.Join(";", new[] { ctx.T("verein.admin.f.last"), ctx.T("verein.admin.f.first"),
            ctx.T("verein.admin.col.kind"), ctx.T("verein.admin.roles"), ctx.T("verein.admin.csv.email"),
            ctx.T("verein.admin.f.phone"), ctx.T("verein.admin.f.born"),
            ctx.T("verein.admin.csv.street"), ctx.T("verein.admin.f.zip"), ctx.T("verein.admin.f.city"),
            ctx.T("verein.admin.col.joined"), ctx.T("verein.admin.membership"),
            ctx.T("verein.admin.col.status"), ctx.T("verein.admin.child.belongsTo") }
            .Concat(fields.Select(f => f.Label)).Select(Csv));
        // The byte-order mark, semicolons and CRLF line ends shape the file for spreadsheet
        // import. The header has 14 fixed columns plus one per custom field, in the same order as
        // each row.
        var rows = new StringBuilder("\uFEFF" + head + "\r\n");
        foreach (var p in people)
            rows.Append(string.Join(";", new[] { p.Last, p.First,
                p.Child ? ctx.T("verein.admin.badge.child") : ctx.T("verein.admin.badge.member"),
                string.Join(", ", p.Roles), p.Email, p.Phone, V.Date(p.Born), p.Street, p.Zip, p.City,
                V.Date(p.Joined), p.Passive ? ctx.T("verein.admin.badge.passive") : ctx.T("verein.admin.statusActive"),
                p.Active ? ctx.T("verein.admin.badge.member") : InactiveLabel(ctx, p),
                string.Join(", ", p.Guardians.Select(g => byId.TryGetValue(g, out var a) ? a.Name : "")) }
                .Concat(fields.Select(f => p.Extra.TryGetValue(f.Label, out var v) ? v : "")).Select(Csv))).Append("\r\n");
        return PluginResult.File(Encoding.UTF8.GetBytes(rows.ToString()), "text/csv; charset=utf-8",
            ctx.T("verein.admin.file.memberList") + "-" + V.Today + ".csv");
    }

    private static string Csv(string s)
    {
        s ??= "";
        // =SUM(A1) becomes "'=SUM(A1)". A value containing say "hi" becomes "say ""hi""" with the
        // outer quotes added.
        if (s is { Length: > 0 } && "=+-@\t\r".Contains(s[0])) s = "'" + s; // no formula injection
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    private static async Task<PluginResult> UploadFileAsync(IPluginContext ctx, CancellationToken ct)
    {
        var u = await new VereinStore(ctx.Data).UploadAsync(Id(ctx), ct);
        // A missing upload yields NotFound. Otherwise the stored name and type are passed on for
        // serving.
        return u is null ? PluginResult.NotFound()
            : await VereinPublic.ServeAsync(ctx, u.File, u.FileName, u.FileType, ct);
    }

    /// <summary>
    /// Any kind other than agenda or minutes, including null, gets the general document label.
    /// </summary>
    private static string TplKind(IPluginContext ctx, string k) => k switch
    {
        "agenda" => ctx.T("verein.admin.f.agenda"),
        "minutes" => ctx.T("verein.admin.col.minutes"),
        _ => ctx.T("verein.admin.col.doc"),
    };

    private static async Task<PluginResult> TemplatesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var all = await new VereinStore(ctx.Data).TemplatesAsync(null, ct);
        // Each row links to the template's own page. The new-template button sits below the table
        // even when it is empty.
        return Page(Ui.Table([Ui.Column(ctx.T("verein.admin.col.name")), Ui.Column(ctx.T("verein.admin.col.for"))],
            all.Select(t => Ui.RowFor(t.Name, Ui.Link(t.Name, "/admin/p/verein/templates/" + t.Id, false), TplKind(ctx, t.Kind))),
            emptyText: ctx.T("verein.admin.tpl.none")) with
        { Below = [Ui.Button(ctx.T("verein.admin.tpl.new"), "/admin/p/verein/templates/new", UiButtonKind.Secondary, "ti-plus")] },
            ctx.T("verein.admin.nav.templates"));
    }

    internal static readonly string[] MeetingKinds =
        ["Vorstandssitzung", "Mitgliederversammlung", "Jahreshauptversammlung", "Besprechung", "Sonstiges"];

    /// <summary>
    /// Applies the same rule as Csv: null becomes an empty quoted cell "", and a leading + gets an
    /// apostrophe.
    /// </summary>
    internal static string CsvCell(string s)
    {
        s ??= "";
        if (s is { Length: > 0 } && "=+-@\t\r".Contains(s[0])) s = "'" + s; // no formula injection
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Same quoting as CsvCell. A value starting with a tab is prefixed with an apostrophe before
    /// quoting.
    /// </summary>
    internal static string CsvQuote(string s)
    {
        s ??= "";
        if (s is { Length: > 0 } && "=+-@\t\r".Contains(s[0])) s = "'" + s; // no formula injection
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    internal static string IdOf(Upload x) => x.Id.ToString(Inv);
}
