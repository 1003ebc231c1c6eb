/*
 * Registers the club admin pages, navigation links, the pending-submission badge, the dashboard
 * card and an attention note, and supplies the shared helpers those pages use. The member list
 * loads every person once, then derives the tabs, head counts, filter options and table rows from
 * that one list, all in memory. Profile-field inputs are rendered and read back by position, so
 * the configured field order must stay the same between showing a form and handling its post. The
 * photo helpers serve, upload and remove member pictures through a route that requires a signed-in
 * session. Linking an account whose address is still unconfirmed is refused through a shared
 * guard.
 */
using System.Globalization;
using System.Security.Cryptography;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// Mitgliederverwaltung im Admin-UI: Mitglieder, Kinder, Dokumente, Sitzungen,
/// Termine, Einsendungen und Vorlagen.
/// </summary>
public static partial class VereinAdmin
{
    /// <summary>
    /// Base path of this plugin's admin pages; the absolute links in this file, such as the CSV
    /// button and the attention link, spell out the same prefix.
    /// </summary>
    public const string Root = "/admin/p/verein/";

    /// <summary>
    /// Runs once while the plugin is built; every page handler takes the request context and a
    /// cancellation token and returns a PluginResult.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        // Fixed segments such as members/csv, events/lookup and events/export are registered
        // before the {id} pattern of the same prefix. The badge shows the count of unreviewed
        // submissions in invariant culture, or null when there are none, so no badge appears at
        // zero.
        b.Admin.Section("verein.admin.section", "ti-users-group", AdminGroup.Content, 25)
            .Page("dashboard", null, VereinDashboard.PageAsync)
            .Page("members", null, MembersAsync)
            .Page("members/csv", null, MembersCsvAsync)
            .Page("members/{id}", null, MemberAsync)
            .Page("members/{id}/photo", null, PhotoAsync) // privates Mitgliedsfoto (angemeldet)
            .Page("children/{id}", null, ChildAsync)
            .Page("docs", null, DocsAsync)
            .Page("docs/{id}", null, DocAsync)
            .Page("docs/{id}/file", null, DocFileAsync)
            .Page("docs/{id}/csv", null, DocCsvAsync)
            .Page("docs/{id}/pdf", null, DocPdfAsync)
            .Page("meetings", null, MeetingsAsync)
            .Page("meetings/{id}", null, MeetingAsync)
            .Page("meetings/{id}/pdf", null, MeetingPdfAsync)
            .Page("events", null, EventsAsync)
            .Page("events/lookup", null, EventLookupAsync)
            .Page("events/export", null, VereinExport.PageAsync)
            .Page("events/export/pdf", null, VereinExport.PdfAsync)
            .Page("events/export/csv", null, VereinExport.CsvAsync)
            .Page("events/{id}", null, EventAsync)
            .Page("events/{id}/pdf", null, EventPdfAsync)
            .Page("events/{id}/csv", null, EventCsvAsync)
            .Page("instagram", null,
                  (ctx, _) => Task.FromResult(VereinExport.FromInstagram(ctx)))
            .Page("calendar", null, VereinCalendar.AdminAsync)
            .Page("uploads", null, UploadsAsync)
            .Page("uploads/{id}", null, UploadFileAsync)
            .Page("templates", null, TemplatesAsync)
            .Page("templates/{id}", null, TemplateAsync)
            .Link("verein.admin.nav.overview", "dashboard", "ti-layout-dashboard")
            .Link("verein.admin.nav.members", "members", "ti-users",
                null, false, "members/", "children/")
            .Link("verein.admin.nav.docs", "docs", "ti-file-check", null, false, "docs/")
            .Link("verein.admin.nav.meetings", "meetings", "ti-users-group", null, false, "meetings/")
            .Link("verein.admin.nav.events", "events", "ti-calendar-event", null, false, "events/")
            .Link("verein.admin.nav.calendar", "calendar", "ti-calendar-month")
            .Link("verein.admin.nav.uploads", "uploads", "ti-photo", null, true)
            .Link("verein.admin.nav.templates", "templates", "ti-template", null, false, "templates/")
            .Link("verein.admin.nav.settings", "_settings", "ti-settings")
            // offene Einsendungen als Zähler am Nav-Punkt
            .Badge(new PluginBadgeProvider(async (ctx, ct) =>
                await PendingUploadsAsync(new VereinStore(ctx.Data), ct) is > 0 and var n ? n.ToString(CultureInfo.InvariantCulture) : null));
        // The badge, the attention provider and the dashboard card are separate registrations, and
        // each badge or attention call queries the store on its own.
        b.Admin.DashboardCard(VereinDashboard.CardAsync);
        // Zero pending gives an empty array, so no note appears; one uses the singular text, any
        // other count the plural text with the number. The link opens the uploads page already
        // filtered to open items.
        b.Admin.Attention(new PluginAttentionProvider(async (ctx, ct) =>
            await PendingUploadsAsync(new VereinStore(ctx.Data), ct) is var n and not 0
                ? [new AttentionNote(ctx.T("verein.admin.section"),
                    n == 1 ? ctx.T("verein.admin.attention.one") : ctx.T("verein.admin.attention.many", n),
                    "/admin/p/verein/uploads?status=offen") { Tone = UiTone.Warning }]
                : Array.Empty<AttentionNote>()));
    }

    // ── Profilfelder ------------------------------------------------------

    /// <summary>Ausgefüllte Profilfelder der Verein-Einstellungen als (Name, Wert)-Liste.</summary>
    private static Dictionary<string, string> PostedFields(IPluginContext ctx)
        => VereinSettings.Fields(ctx)
            .Select((f, i) => (Name: f.Label, Value: V.Clip(ctx.Request.F("x_" + i), 200)))
            .Where(x => x.Value.Length > 0)
            .ToDictionary(x => x.Name, x => x.Value);

    /// <summary>Profilfelder als Eingabespalte, ausgefüllte Werte vorbelegt (Spaltenzahl je Breite).</summary>
    private static UiNode? FieldInputs(IPluginContext ctx, Person? p)
    {
        // Inputs are named "x_" plus the field's position, the same names PostedFields reads back;
        // reordering the configured fields between render and post would store values under the
        // wrong labels. Empty posted values are dropped, so clearing an input removes that field
        // from the person.
        var fields = VereinSettings.Fields(ctx);
        // With no configured fields this returns null and nothing is rendered; otherwise each
        // input is prefilled from the person's stored value for that label, or empty for a new
        // person.
        return fields.Count == 0 ? null
            : Ui.Grid(220, fields.Select((f, i) =>
                ExtraFieldInput(ctx, p, f, i)).ToArray());
    }

    /// <summary>Rollen-Feld mit Vorschlägen: frei tippbare Merkmale, vom Admin hinterlegt.</summary>
    private static UiNode RolesField(IPluginContext ctx, IEnumerable<string> current)
        => Ui.Tags("roles", ctx.T("verein.admin.roles"), string.Join(", ", current),
            VereinSettings.RoleList(ctx).Where(r => !current.Contains(r, StringComparer.OrdinalIgnoreCase))) with { Help = ctx.T("verein.admin.rolesHelp") };

    /// <summary>Gesendete Rollen: höchstens zwanzig, je sechzig Zeichen,
    ///  ohne "|".</summary>
    private static List<string> PostedRoles(IPluginContext ctx)
        => [.. ctx.Request.F("roles").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => V.Clip(r.Replace("|", "/"), 60)).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(20)];

    /// <summary>
    /// Thin wrapper that always sets WithLabel so the button shows its text next to the icon.
    /// </summary>
    private static UiAction Act(string label, string action, string? id = null, UiButtonKind kind = UiButtonKind.Secondary,
        string? confirm = null, string? icon = null) // mit Beschriftung
        => Ui.Action(label, action, id, kind, confirm, icon) with { WithLabel = true };
    /// <summary>
    /// Same as the other overload, but the action is carried as a set of hidden form values instead
    /// of an action name and id.
    /// </summary>
    private static UiAction Act(string label, IReadOnlyDictionary<string, string> hidden,
        UiButtonKind kind = UiButtonKind.Secondary, string? confirm = null, string? icon = null)
        => Ui.Action(label, hidden, kind, confirm, icon) with { WithLabel = true };
    /// <summary>
    /// A missing or non-numeric id, such as "new" in members/new, yields 0 instead of throwing.
    /// </summary>
    private static long Id(IPluginContext ctx) => long.TryParse(ctx.Request.R("id"), out var id) ? id : 0;

    /// <summary>
    /// Every page here goes through this helper, which passes null for the two further
    /// PluginResult.Page arguments.
    /// </summary>
    private static PluginResult Page(UiNode tree, string title) => PluginResult.Page(tree, title, null, null);

    // ── Mitteilungen an Gruppen ------------------------------------------

    private static UiOption[] AudienceOptions(IPluginContext ctx) =>
    [
        Ui.Option("all", ctx.T("verein.admin.aud.allMembers")), Ui.Option("active", ctx.T("verein.admin.aud.activeOnly")),
        Ui.Option("board", ctx.T("verein.admin.aud.boardOnly")),
        .. VereinSettings.RoleList(ctx).Select(r => Ui.Option("role:" + r, ctx.T("verein.admin.roleX", r))),
    ];

    // ── Hilfen -----------------------------------------------------------

    /// <summary>Beschriftung einer Rückmeldung je Art: gelesen, unterschrieben oder bestätigt.</summary>
    internal static string AcceptedLabel(IPluginContext ctx, string kind)
        => ctx.T(kind == "read" ? "verein.admin.ans.read" : kind == "sign" ? "verein.admin.ans.signed" : "verein.admin.ans.confirmed");

    /// <summary>Einsendungen, die noch keiner gesichtet hat – für Nav-Punkt und Lagebild.</summary>
    internal static async Task<int> PendingUploadsAsync(VereinStore store, CancellationToken ct)
        => (int)await store.Uploads.CountAsync(DataQuery.Everything.Eq("approved", false), ct);

    /// <summary>
    /// The fixed keys match those offered by AudienceOptions; "role:" values lose their
    /// five-character prefix, so "role:Trainer" shows as "Trainer", and any other value is shown
    /// unchanged.
    /// </summary>
    private static string AudienceLabel(IPluginContext ctx, string a) => a switch
    {
        "all" => ctx.T("verein.admin.aud.all"),
        "active" => ctx.T("verein.admin.aud.active"),
        "board" => ctx.T("verein.admin.aud.board"),
        _ => a.StartsWith("role:") ? a[5..] : a, // eigene Zielgruppe
    };

    /// <summary>Rückmeldung nach dem Senden – gesendet und fehlgeschlagen.</summary>
    private static string Sent(IPluginContext ctx, int sent, int failed) => failed == 0
        ? ctx.T("verein.admin.sent", sent)
        : ctx.T("verein.admin.sentFailed", sent, failed);

    // ── Mitglieder --------------------------------------------------------

    private static async Task<PluginResult> MembersAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        // The whole people list is loaded once; tabs, filter values and the head counts are all
        // computed from it in memory.
        var people = await store.PeopleAsync(ct);
        var board = VereinSettings.BoardList(ctx);
        var docs = await store.DocsAsync(false, ct);
        var answers = await store.AllAnswersAsync(ct);
        var answered = answers.Select(a => (a.DocId, a.MemberId)).ToHashSet();
        var byId = people.ToDictionary(p => p.Id);

        // Reiter = ein Filter je Ansicht
        (string Key, string Title, Func<Person, bool> Rows)[] tabs =
        [
            ("aktiv", ctx.T("verein.admin.tab.members"), p => p.Active),
            ("erwachsene", ctx.T("verein.admin.tab.adults"), p => p.Active && !p.Child),
            ("kinder", ctx.T("verein.admin.tab.children"), p => p.Active && p.Child),
            ("passiv", ctx.T("verein.admin.tab.passive"), p => p.Active && p.Passive),
            ("ohne-zugang", ctx.T("verein.admin.tab.noAccess"), p => p.Active && !p.Child && !p.HasAccount),
            ("inaktiv", ctx.T("verein.admin.tab.former"), p => !p.Active),
            ("alle", ctx.T("verein.admin.tab.all"), _ => true),
        ];
        // FirstOrDefault on a tuple array returns a default tuple whose Key is null, so an unknown
        // or missing "tab" parameter falls back to the first tab, which shows active members.
        var tab = tabs.FirstOrDefault(t => t.Key == ctx.Request.Q("tab")) is { Key: not null } chosen ? chosen : tabs[0];
        // Only the chosen tab's rows go into the table, while the counts in the page head always
        // use all people.
        var rows = people.Where(tab.Rows).ToList();

        // The position of each role in this list becomes its filter key ("r0", "r1", …), and the
        // same list is passed to RoleChips for every row.
        var roles = VereinSettings.RoleList(ctx);
        // Profilspalten und Filter aus den Einstellungen; filterbar sind Felder mit bis zu zwölf Werten
        var fields = VereinSettings.Fields(ctx);
        // Values come from every person's stored entries plus the field's configured options,
        // deduplicated case-insensitively and capped at forty; only fields that end up with one to
        // twelve values become filters. Index keeps the field's original position, so keys read
        // "f2-0" for the first value of the third configured field even when earlier fields were
        // left out.
        var filterFields = fields.Select((f, i) => (Field: f, Index: i,
            Values: people.SelectMany(p => p.Extra.TryGetValue(f.Label, out var v) ? VereinStore.SplitRoles(v) : [])
                .Concat(f.Options).Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList()))
            .Where(x => x.Values.Count is > 0 and <= 12).ToList();
        // Filterliste: ein Eintrag je Rolle und je Wert eines Profilfelds
        (string Key, string Label)[] filterOptions =
        [
            ("", filterFields.Count > 0
                ? ctx.T("verein.admin.filter.allRolesAnd", string.Join(", ", filterFields.Select(x => x.Field.Label)))
                : ctx.T("verein.admin.filter.allRoles")),
            .. roles.Select((r, i) => ("r" + i, r)),
            .. filterFields.SelectMany(x => x.Values.Select((v, j) => ("f" + x.Index + "-" + j, x.Field.Label + ": " + v))),
        ];
        // Columns are name, roles, the first configured field if any, age, membership years, phone
        // or guardian, and status. The filter is attached only when there is at least one role or
        // filterable value beyond the "all" entry, and its label drops a trailing separator when
        // no profile field qualifies.
        var table = Ui.Table(
        [
            Ui.Column(ctx.T("verein.admin.col.name")), Ui.Column(ctx.T("verein.admin.roles"), false, false),
            // die wichtigste Profilfeldspalte
            .. fields.Take(1).Select(f => Ui.Column(f.Label)),
            Ui.Column(ctx.T("verein.admin.col.born")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.joined"))),
            Ui.Column(ctx.T("verein.admin.col.phoneOrGuardian"), false, false), Ui.Column(ctx.T("verein.admin.col.status"), false, false)],
            rows.Select(p =>
            {
                // Only called for inactive members, where a passive member still shows the passive
                // label instead of the leaving reason from the note.
                string State() => p.Passive ? ctx.T("verein.admin.badge.passive")
                    : p.Active ? "" // aktiv ist der Regelfall
                    : InactiveLabel(ctx, p);
                // The name cell collects badges for passive status
                // and, for children, the age when the birth date parses or a plain child badge
                // otherwise. Membership years show year and month from the first seven characters
                // of the joined date, and the status cell joins the inactive state with
                // the remaining field values and an account marker, leaving out empty parts.
                // Children get an empty phone cell and show their guardians' names instead.
                return Ui.RowFor(p.Name, [Ui.Inline([Ui.Text(p.Name),
                        .. (p.Passive ? new[] { Ui.Badge(ctx.T("verein.admin.badge.passive")) } : [])
                        // Kind = Altersbadge, sobald der Geburtstag gepflegt ist
                        .Append(p.Child ? (Age(p.Born) is { } a ? Ui.Badge(ctx.T("verein.admin.years", a), UiTone.Info) : Ui.Badge(ctx.T("verein.admin.badge.child"))) : null)]),
                        RoleChips(ctx, roles, p.Roles), .. fields.Take(1).Select(f => Ui.Text(FieldValue(p.Extra, f.Label), UiTone.Muted)),
                        Ui.Text(Age(p.Born) is { } y ? ctx.T("verein.admin.years", y) : ""),
                        // Jahr und Monat reichen für die Mitgliedsjahre
                        Ui.Text(p.Joined is { Length: >= 7 } j ? j[..7] : "", UiTone.Muted),
                        Ui.Text(p.Child ? string.Join(", ", p.Guardians.Select(g => byId.TryGetValue(g, out var gp) ? gp.Name : "").Where(n => n.Length > 0)) : p.Phone, UiTone.Muted),
                        Ui.Text(string.Join(" · ", new[] { p.Active ? "" : State(), string.Join(", ", fields.Skip(1).Select(f => FieldValue(p.Extra, f.Label))
                            .Concat(p.HasAccount ? new[] { ctx.T("verein.admin.badge.access") } : [])) }
                            .Where(x => x.Length > 0)), UiTone.Muted)]) with
                {
                    Href = "members/" + p.Id,
                    Cells = new Dictionary<string, string> { ["phone"] = p.Child ? "" : p.Phone },
                    Filters = [.. roles.Select((r, i) => p.Has(r) ? "r" + i : "")
                        .Concat(filterFields.SelectMany(x => x.Values.Select((v, j) => FieldValue(p.Extra, x.Field.Label).Split(", ").Contains(v, StringComparer.OrdinalIgnoreCase) ? "f" + x.Index + "-" + j : "")))
                        .Where(k => k.Length > 0)],
                };
            }).ToArray(),
            ctx.T("verein.admin.members.search"), 50,
            people.Count == 0 ? ctx.T("verein.admin.members.none") : ctx.T("verein.admin.members.noneHere")) with
        {
            Filter = filterOptions.Length > 1
                ? Ui.ListFilter((ctx.T("verein.admin.role") + " / " + string.Join(" / ", filterFields.Select(x => x.Field.Label))).TrimEnd(' ', '/'), filterOptions)
                : null,
            // Anlegen direkt unter der Liste
            Below = [Ui.Inline(Ui.Button(ctx.T("verein.admin.members.new"), "/admin/p/verein/members/new", UiButtonKind.Primary, "ti-user-plus"),
                                Ui.Button(ctx.T("verein.admin.members.addChild"), "/admin/p/verein/children/new", UiButtonKind.Secondary, "ti-mood-kid"))],
        };
        // Active, child and passive counts all include only active people; former members are
        // derived as the total minus active.
        var activeCount = people.Count(p => p.Active);
        var childrenCount = people.Count(p => p.Active && p.Child);
        var passiveCount = people.Count(p => p.Active && p.Passive);
        // One child uses the singular text, more than one the counted text, and zero adds nothing;
        // null entries are filtered out so the "of which" clause appears only when something
        // remains.
        var breakdown = new[]
        {
            childrenCount == 1 ? ctx.T("verein.admin.members.oneKid") : childrenCount > 0 ? ctx.T("verein.admin.members.nKids", childrenCount) : null,
            passiveCount > 0 ? ctx.T("verein.admin.members.nPassive", passiveCount) : null,
        }.Where(x => x != null).ToList();
        // Example: 40 active, 5 of them children and 2 passive, out of 52 people, gives the count
        // text for 40, then "of which" with the child and passive texts, then the former-members
        // text for 12.
        return Page(Ui.Stack(
            Ui.PageHead((activeCount == 1 ? ctx.T("verein.admin.members.one") : ctx.T("verein.admin.members.count", activeCount))
                    + (breakdown.Count > 0 ? ctx.T("verein.admin.members.ofWhich", string.Join(", ", breakdown)) : "")
                    + (people.Count > activeCount ? " · " + ctx.T("verein.admin.members.nFormer", people.Count - activeCount) : ""),
                ctx.T("verein.admin.nav.members"),
                [Ui.Button(ctx.T("verein.admin.members.csv"), "/admin/p/verein/members/csv", UiButtonKind.Secondary, "ti-file-spreadsheet")]),
            Ui.Tabs(tabs.Select(t => Ui.Tab(t.Title, "/admin/p/verein/members?tab=" + t.Key, t.Key == tab.Key)).ToArray()), table), ctx.T("verein.admin.nav.members"));
    }

    /// <summary>Rollen einer Zeile als Abzeichen: in der Reihenfolge der Einstellungen, unbekannte
    ///  dahinter; „–“ ohne Rolle.</summary>
    private static UiNode RoleChips(IPluginContext ctx, IReadOnlyList<string> roles, IReadOnlyList<string> held)
        => held.Count == 0 ? Ui.Muted("–")
            : Ui.Inline([.. roles.Where(r => !NotIn(held, r)).Concat(held.Where(h => NotIn(roles, h))).Select(r => Ui.Badge(r))]);

    /// <summary>Wert eines Profilfelds, mehrere Werte mit ", " verbunden; leer ohne Eintrag.</summary>
    private static string FieldValue(IReadOnlyDictionary<string, string> fields, string label)
        => fields.TryGetValue(label, out var v) ? string.Join(", ", VereinStore.SplitRoles(v)) : "";

    /// <summary>Geburtsdatum (JJJJ-MM-TT) → Alter "heute"; null bei unbekanntem Datum
    ///  oder informellem Alter ("ca.").</summary>
    internal static int? Age(string born)
        => born.Length >= 10 && DateTime.TryParseExact(born[..10], "yyyy-MM-dd",
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
           && DateTime.ParseExact(V.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture) is var today
           && ((today.Year - d.Year - (today.Month < d.Month || (today.Month == d.Month && today.Day < d.Day) ? 1 : 0)) is var a && a is >= 0 and < 130)
            ? a : null;

    /// <summary>Austrittsgrund als Spaltenwert: die erste Zeile der Notiz, sofern kurz –
    ///  sonst "Ausgetreten".</summary>
    internal static string InactiveLabel(IPluginContext ctx, Person p)
    {
        // Splitting on '\n' and trimming also removes a trailing '\r', so notes with Windows line
        // endings give the same first line.
        var first = p.Note.Split('\n')[0].Trim();
        // A note starting "Umzug" on its own line shows "Umzug"; an empty first line or one longer
        // than twenty-four characters falls back to the translated "former" label.
        return first is { Length: > 0 and <= 24 } ? first : ctx.T("verein.admin.former");
    }

    /// <summary>Ob ein Mitglied als passiv gilt: eine Auswahl zwischen aktiv und passiv.</summary>
    private static UiNode MembershipField(IPluginContext ctx, Person? p)
        => Ui.Select("membership", ctx.T("verein.admin.membership"), p?.Passive == true ? "passive" : "active",
            Ui.Option("active", ctx.T("verein.admin.membership.active")), Ui.Option("passive", ctx.T("verein.admin.membership.passive")));

    /// <summary>
    /// Any value other than "passive", including a missing field, counts as active membership.
    /// </summary>
    private static bool PostedPassive(IPluginContext ctx) => ctx.Request.F("membership") == "passive";

    /// <summary>„Ausgetreten“ ankreuzen: ein Klick statt des Umwegs über das Enddatum.</summary>
    private static UiNode FormerBox(IPluginContext ctx, Person p)
        => Ui.Checkbox("former", ctx.T("verein.admin.formerBox"), !p.Active) with { Help = ctx.T("verein.admin.formerBoxHelp") };

    /// <summary>
    /// If the runtime MemberAccount type lacks TwoFactorEnabled, the resulting
    /// MissingMethodException is caught and two-factor sign-in is reported as off.
    /// </summary>
    private static bool TwoFactorOf(MemberAccount a)
    {
        // The property access sits in a separate non-inlined method so the missing member is only
        // resolved when that method is called, which is inside this try block.
        try { return TwoFactorFlag(a); }
        catch (MissingMethodException) { return false; } // ältere Plugin-Kompilate: Feld fehlt noch
    }

    // getrennt, damit ein fehlendes Feld erst beim Aufruf auffällt
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TwoFactorFlag(MemberAccount a) => a.TwoFactorEnabled;

    /// <summary>
    /// Foto des Mitglieds: anzeigen, hochladen, entfernen
    /// (Dateiregeln in <see cref="VereinPhoto"/>).
    /// </summary>
    private static UiNode PhotoCard(IPluginContext ctx, Person p)
    {
        // The image goes through the admin photo route instead of a public file URL. The "v"
        // parameter is taken from the first eight characters of the stored file name, so a new
        // photo gets a new address and a cached old image is not shown. The form is marked as an
        // upload so the file is sent, and the remove button with its confirmation appears only
        // when a photo exists.
        return Ui.Card(ctx.T("verein.admin.photo"),
            p.Photo.Length > 0 // die /admin/p/-Route verlangt eine angemeldete Sitzung
                ? Ui.Img("/admin/p/verein/members/" + p.Id + "/photo?v=" + Path.GetFileNameWithoutExtension(p.Photo)[..8], p.Name, 120)
                : Ui.Muted(ctx.T("verein.admin.photo.none")),
            Ui.Form(
                Ui.File("photo", ctx.T("verein.admin.photo.file"), "image/jpeg,image/png,image/webp"),
                Ui.FormActions(Ui.Submit(ctx.T("verein.admin.upload"), UiButtonKind.Secondary, "action", "photo")))
                    with { Upload = true },
            p.Photo.Length > 0 ? Act(ctx.T("verein.admin.photo.remove"), "nophoto", null, UiButtonKind.Secondary,
                ctx.T("verein.admin.photo.removeConfirm"), "ti-trash") : null);
    }

    /// <summary>
    /// Every outcome redirects back to the page given in back, carrying a message.
    /// </summary>
    private static async Task<PluginResult> PhotoPostAsync(IPluginContext ctx, VereinStore store, Person p, string back, CancellationToken ct)
    {
        // Only the "nophoto" action removes; any other posted action is treated as an upload
        // attempt.
        if (ctx.Request.Action == "nophoto")
        {
            await VereinPhoto.RemoveAsync(ctx, store, p, ct);
            return PluginResult.Redirect(back, ctx.T("verein.admin.photo.removed"));
        }
        // SaveAsync returns null on success or a message describing the problem, and that message
        // is shown with the error flag set.
        var problem = await VereinPhoto.SaveAsync(ctx, store, p, ctx.Request.File("photo"), ct);
        return PluginResult.Redirect(back, problem ?? ctx.T("verein.admin.photo.saved"), problem != null);
    }

    /// <summary>Das Mitgliedsfoto aus dem privaten Speicher – die Admin-Route verlangt Anmeldung.</summary>
    private static async Task<PluginResult> PhotoAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Route ids that do not parse reach the store as 0.
        var p = await new VereinStore(ctx.Data).PersonAsync(Id(ctx), ct);
        // An unknown person and a person without a photo both get a plain not-found result.
        return p == null || p.Photo.Length == 0 ? PluginResult.NotFound()
            : await VereinPhoto.ServeAsync(ctx, p, ct);
    }

    /// <summary>Verweigert die Verknüpfung mit einem Konto, dessen Adresse nicht bestätigt ist.</summary>
    private static PluginResult? RefuseUnconfirmed(IPluginContext ctx, MemberInviteResult invite, string back, string email)
    {
        // Only the Unconfirmed status stops the link; any other status returns null so the caller
        // carries on.
        if (invite.Status != MemberInviteStatus.Unconfirmed) return null;
        // The address is written to the log so the refused link can be traced later.
        ctx.Log("Konto mit unbestätigter Adresse " + email + " nicht verknüpft (könnte von jemand anderem angelegt sein).");
        // Redirects back with the error flag set and the unconfirmed address named in the message.
        return PluginResult.Redirect(back, ctx.T("verein.admin.err.unconfirmedAccount", email), true);
    }
}
