/*
 * The events export page of the admin area and its two downloads. PageAsync shows four tabs: the
 * Instagram images, which VereinInstagram.BodyAsync draws and handles on its own; the events plan
 * as PDF; the events as a CSV table; and the public calendar feed to subscribe to or download. The
 * PDF and CSV tabs share one selection, a date window (von/bis, by default the configured season),
 * a kind and an only-public filter. It is read from the posted form or from the query, and the
 * download button carries it in its query string, so PdfAsync and CsvAsync export exactly the
 * events of the preview table. Drafts and cancelled events are never exported. FromInstagram
 * forwards the old admin address /admin/p/verein/instagram to the Instagram tab.
 */
using System.Text;

namespace NorreRo.Plugin.Verein;

/// <summary>Termine exportieren: Instagram-Bilder, Terminplan als PDF, Tabelle (CSV), Kalender-Abo.</summary>
public static class VereinExport
{
    /// <summary>
    /// Query name of the tab. VereinInstagram reads vorlage, stil, format, titel, titel_auto, von,
    /// bis, art, oeffentlich, event, bild, gezeigt, sel and e_{id}, so the tab needs a name of its
    /// own.
    /// </summary>
    const string TabParam = "ansicht";

    /// <summary>Tab keys in the order shown, with their label keys; the first is the default tab.</summary>
    static readonly (string Key, string Label)[] Tabs =
    [
        ("instagram", "verein.export.tab.instagram"),
        ("pdf", "verein.export.tab.pdf"),
        ("csv", "verein.export.tab.csv"),
        ("kalender", "verein.export.tab.calendar"),
    ];

    /// <summary>
    /// Query names that links to the old instagram address carry (the poster link of an event
    /// uses vorlage and event); FromInstagram passes those that are set on to the Instagram tab.
    /// </summary>
    static readonly string[] Forwarded = ["vorlage", "stil", "format", "titel", "bild", "event", "von", "bis", "art", "oeffentlich"];

    /// <summary>
    /// Address of a tab of the export page (instagram, pdf, csv, kalender). It already holds a "?",
    /// so callers append further values with "&amp;".
    /// </summary>
    public static string Url(string tab) => VereinAdmin.Root + "events/export?" + TabParam + "=" + Uri.EscapeDataString(tab);

    /// <summary>
    /// The export page: head with the back button, the tabs, and the body of the chosen tab. An
    /// unknown or missing tab shows the Instagram tab, where the events list's Export button leads.
    /// </summary>
    public static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        string asked = ctx.Request.Q(TabParam);
        string tab = Tabs.Any(t => t.Key == asked) ? asked : Tabs[0].Key;
        // The Instagram form posts back to this address, tab included, and BodyAsync reads its
        // own values from the form on POST and from the query on GET.
        UiNode body = tab switch
        {
            "instagram" => await VereinInstagram.BodyAsync(ctx, ct),
            "kalender" => Feed(ctx),
            _ => await ChoiceAsync(ctx, tab == "pdf", ct),
        };
        string title = ctx.T("verein.export.title");
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, title,
                Ui.Button(ctx.T("verein.export.back"), VereinAdmin.Root + "events", UiButtonKind.Secondary, "ti-arrow-left")),
            Ui.Tabs([.. Tabs.Select(t => Ui.Tab(ctx.T(t.Label), Url(t.Key), t.Key == tab))]),
            body), title);
    }

    /// <summary>
    /// Events plan of the selection as PDF on the club's letterhead, through VereinPrint.Plan. The
    /// heading is the configured season title ("Terminplan" unless changed), the period the window.
    /// </summary>
    public static async Task<PluginResult> PdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        var sel = Read(ctx);
        var list = await SelectAsync(ctx, sel, ct);
        string heading = VereinSettings.Shown(ctx, VereinInstagram.SeasonTitle, VereinInstagram.DefaultSeasonTitle, "verein.insta.planDefault")
            is { Length: > 0 } t ? t : ctx.T("verein.insta.planDefault");
        string period = V.Date(ctx, sel.From) + " – " + V.Date(ctx, sel.To);
        var pdf = VereinPrint.Plan(await VereinPrint.LetterheadAsync(ctx, ct), heading, period, list);
        // The window start in the name keeps several plans apart in a downloads folder.
        return VereinPrint.Result(pdf, heading + " " + sel.From);
    }

    /// <summary>
    /// The selection as CSV in the plugin's form (byte-order mark, ";", CRLF, every cell through
    /// VereinAdmin.CsvCell): one row per event, dates and labels in the site language.
    /// </summary>
    public static async Task<PluginResult> CsvAsync(IPluginContext ctx, CancellationToken ct)
    {
        var sel = Read(ctx);
        var list = await SelectAsync(ctx, sel, ct);
        var csv = new StringBuilder("\uFEFF");
        Line(csv, [ctx.T("verein.export.csv.date"), ctx.T("verein.export.csv.weekday"), ctx.T("verein.export.csv.start"),
            ctx.T("verein.export.csv.end"), ctx.T("verein.export.csv.event"), ctx.T("verein.export.csv.kind"),
            ctx.T("verein.export.csv.place"), ctx.T("verein.export.csv.meetingPoint"), ctx.T("verein.export.csv.visible"),
            ctx.T("verein.export.csv.description")]);
        foreach (var e in list)
            Line(csv, [V.Date(ctx, e.Day), V.Badge(ctx, e.Starts).Weekday, Time(e.Starts), End(ctx, e), e.Title, e.Kind,
                e.Place, e.Meeting, ctx.T(e.Public ? "verein.export.public" : "verein.export.internal"), e.Description]);
        return PluginResult.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv; charset=utf-8",
            "termine-" + sel.From + "-" + sel.To + ".csv");
    }

    /// <summary>
    /// The old address /admin/p/verein/instagram: a redirect to the Instagram tab that keeps the
    /// values of the query, so vorlage=plakat&amp;event=N still opens the poster of event N.
    /// </summary>
    public static PluginResult FromInstagram(IPluginContext ctx)
    {
        var query = new StringBuilder();
        foreach (string k in Forwarded)
            if (ctx.Request.Q(k) is { Length: > 0 } v) query.Append('&').Append(k).Append('=').Append(Uri.EscapeDataString(v));
        return PluginResult.Redirect(Url("instagram") + query);
    }

    // ── PDF and CSV tabs ─────────────────────────────────────────────────────

    /// <summary>
    /// Selection of the PDF and CSV tabs. Both window ends are inclusive and compared with the
    /// event's first day as yyyy-MM-dd text, as the Instagram lists do; the kind matches ignoring
    /// case.
    /// </summary>
    sealed record Selection(string From, string To, string Kind, bool OnlyPublic)
    {
        /// <summary>True when the event lies in the window and passes the kind and public filters.</summary>
        public bool Fits(Event e) => string.CompareOrdinal(e.Day, From) >= 0 && string.CompareOrdinal(e.Day, To) <= 0
            && (Kind.Length == 0 || string.Equals(e.Kind, Kind, StringComparison.OrdinalIgnoreCase))
            && (!OnlyPublic || e.Public);

        /// <summary>The selection as query values for the PDF and CSV addresses, read back by Read.</summary>
        public string Query => "von=" + From + "&bis=" + To
            + (Kind.Length > 0 ? "&art=" + Uri.EscapeDataString(Kind) : "") + (OnlyPublic ? "&oeffentlich=1" : "");
    }

    /// <summary>
    /// Reads the selection from the posted form, or from the query on GET. A missing or invalid
    /// date keeps the season default (VereinInstagram.DefaultSeason with the configured season
    /// kind); a reversed window selects nothing. The public filter is off unless ticked or
    /// oeffentlich=1, so the plan also lists internal events, marked as such.
    /// </summary>
    static Selection Read(IPluginContext ctx)
    {
        string P(string k) => ctx.Request.IsPost ? ctx.Request.F(k) : ctx.Request.Q(k);
        var (defFrom, defTo, _) = VereinInstagram.DefaultSeason(ctx, ctx.Settings.Get(VereinInstagram.SeasonKind) ?? "");
        string from = V.CleanDate(P("von")) is { Length: 10 } f ? f : defFrom;
        string to = V.CleanDate(P("bis")) is { Length: 10 } b ? b : defTo;
        return new Selection(from, to, P("art").Trim(), V.Checked(P("oeffentlich")));
    }

    /// <summary>Stored events without drafts and cancelled ones, ordered by start as the store returns them.</summary>
    static async Task<List<Event>> ActiveAsync(IPluginContext ctx, CancellationToken ct) =>
        (await new VereinStore(ctx.Data).EventsAsync(ct)).Where(e => !e.Draft && !e.Cancelled).ToList();

    /// <summary>The events to export: the active ones that fit the selection.</summary>
    static async Task<List<Event>> SelectAsync(IPluginContext ctx, Selection sel, CancellationToken ct) =>
        (await ActiveAsync(ctx, ct)).Where(sel.Fits).ToList();

    /// <summary>
    /// Body of the PDF or CSV tab: the selection form, the card with the download button (only
    /// when something is selected) and the preview table of the selected events.
    /// </summary>
    static async Task<UiNode> ChoiceAsync(IPluginContext ctx, bool pdf, CancellationToken ct)
    {
        var sel = Read(ctx);
        var active = await ActiveAsync(ctx, ct);
        var list = active.Where(sel.Fits).ToList();
        // The kinds in use, compared ignoring case like the filter.
        var kinds = active.Select(e => e.Kind).Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();

        var form = Ui.Form(
            Ui.Grid(200,
                Ui.Input("von", ctx.T("verein.export.from"), sel.From, UiInputType.Date),
                Ui.Input("bis", ctx.T("verein.export.to"), sel.To, UiInputType.Date),
                Ui.Select("art", ctx.T("verein.export.onlyKind"), sel.Kind,
                    [Ui.Option("", ctx.T("verein.export.all")), .. kinds.Select(k => Ui.Option(k, k))])),
            Ui.Checkbox("oeffentlich", ctx.T("verein.export.onlyPublic"), sel.OnlyPublic),
            Ui.FormActions(Ui.Submit(ctx.T("verein.export.apply"), UiButtonKind.Secondary, null, null, null, "ti-filter")));

        string href = VereinAdmin.Root + "events/export/" + (pdf ? "pdf" : "csv") + "?" + sel.Query;
        var download = Ui.Card(ctx.T(pdf ? "verein.export.pdfTitle" : "verein.export.csvTitle"),
            Ui.Muted(ctx.T(pdf ? "verein.export.pdfHint" : "verein.export.csvHint")),
            list.Count == 0 ? null
                : Ui.Button(ctx.T(pdf ? "verein.export.openPdf" : "verein.export.downloadCsv", list.Count), href,
                    UiButtonKind.Primary, pdf ? "ti-file-type-pdf" : "ti-file-spreadsheet", true));

        var table = Ui.Table(
            [Ui.Column(ctx.T("verein.export.col.when")), Ui.Column(ctx.T("verein.export.col.event")),
             Ui.Column(ctx.T("verein.export.col.kind"), false), Ui.Column(ctx.T("verein.export.col.place"), false),
             Ui.Column(ctx.T("verein.export.col.visible"), false)],
            list.Select(e => Ui.RowFor(e.Title + " " + e.Kind + " " + e.Place,
                V.When(ctx, e.Starts),
                Ui.Link(e.Title, VereinAdmin.Root + "events/" + e.Id),
                e.Kind.Length > 0 ? Ui.Text(e.Kind) : Ui.Muted("–"),
                e.Place.Length > 0 ? Ui.Text(e.Place) : Ui.Muted("–"),
                Ui.Badge(ctx.T(e.Public ? "verein.export.public" : "verein.export.internal"),
                    e.Public ? UiTone.Success : UiTone.Muted))),
            emptyText: ctx.T("verein.export.none"));

        return Ui.Stack(
            Ui.Columns([Ui.Card(ctx.T("verein.export.choice"), form)], [download]),
            table);
    }

    /// <summary>Appends one CSV line: cells through VereinAdmin.CsvCell, joined by ";", ended by CRLF.</summary>
    static void Line(StringBuilder csv, IEnumerable<string> cells) =>
        csv.Append(string.Join(";", cells.Select(VereinAdmin.CsvCell))).Append("\r\n");

    /// <summary>
    /// The HH:mm part of a stored yyyy-MM-ddTHH:mm value; "" for a date alone or 00:00, which
    /// counts as all day (as in VereinPrint.TimeRange).
    /// </summary>
    static string Time(string iso) => iso.Length >= 16 && iso[11..16] != "00:00" ? iso[11..16] : "";

    /// <summary>
    /// End of an event for the CSV: the end time on the same day, or the end date (with its time)
    /// when the event runs over several days; "" without an end.
    /// </summary>
    static string End(IPluginContext ctx, Event e)
    {
        if (e.Ends.Length < 10) return "";
        string day = e.Ends[..10] != e.Day ? V.Date(ctx, e.Ends[..10]) : "";
        return string.Join(" ", new[] { day, Time(e.Ends) }.Where(x => x.Length > 0));
    }

    // ── Calendar tab ─────────────────────────────────────────────────────────

    /// <summary>
    /// Body of the calendar tab: the public feed's address with a subscribe link (the same address
    /// under webcal://, which calendar apps open as a subscription) and a download button, and a
    /// note on the members' own feeds. Without an absolute site origin there is no webcal link.
    /// </summary>
    static UiNode Feed(IPluginContext ctx)
    {
        string url = VereinMail.Origin(ctx) + VereinIcal.PublicFeed;
        string? webcal = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "webcal://" + url[8..]
            : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "webcal://" + url[7..] : null;
        return Ui.Stack(
            Ui.Card(ctx.T("verein.export.cal.title"),
                Ui.Muted(ctx.T("verein.export.cal.hint")),
                Ui.KeyValue((ctx.T("verein.export.cal.address"), url)),
                Ui.Inline(
                    webcal is null ? null
                        : Ui.Button(ctx.T("verein.export.cal.subscribe"), webcal, UiButtonKind.Primary, "ti-calendar-plus", true),
                    Ui.Button(ctx.T("verein.export.cal.download"), url, UiButtonKind.Secondary, "ti-download", true))),
            Ui.Card(ctx.T("verein.export.cal.ownTitle"), Ui.Muted(ctx.T("verein.export.cal.ownHint"))));
    }
}
