/*
 * Builds the pieces the club admin screens show: table rows, badges, buttons and small forms for
 * documents, members, meetings, events and uploads, plus the text an event search matches. Every
 * helper takes already-loaded data, such as dictionaries keyed by id, reply lists or people, and
 * returns a UI node, row or predicate without storing any state. Event rows call PartCounts, which
 * checks replies against the people VereinStore.Asked reports for that event. Reply and upload
 * rows embed forms whose hidden "action" value tells the posting handler which change to apply.
 * The lookup helpers lowercase a search text for each event, keep events that contain every word,
 * and label each one upcoming or past.
 */
using System.Globalization;

namespace NorreRo.Plugin.Verein;

public static partial class VereinAdmin
{
    // ---- Documents ------------------------------------------------------------------------------
    private static UiTableRow AnswerRow(IPluginContext ctx, Dictionary<long, Doc> docs, Answer a) =>
        Ui.Row(
            docs.TryGetValue(a.DocId, out var doc)
                ? (object)Ui.Link(doc.Title, "/admin/p/verein/docs/" + doc.Id, false)
                : "#" + a.DocId,
            a.Status == "accepted"
                ? Ui.Badge(docs.TryGetValue(a.DocId, out var kind)
                    ? AcceptedLabel(ctx, kind.Kind)
                    : a.Signature.Length > 0 ? ctx.T("verein.admin.ans.signed") : ctx.T("verein.admin.ans.confirmed"),
                    UiTone.Success)
                : Ui.Badge(ctx.T("verein.admin.ans.declined"), UiTone.Danger),
            V.Stamp(ctx, a.At));

    /// <summary>
    /// The option's value is compared exactly with the posted field, so the comparison is
    /// case-sensitive.
    /// </summary>
    private static bool IsPicked(IPluginContext ctx, UiOption o, string field) =>
        o.Value == ctx.Request.F(field);

    /// <summary>
    /// When tpl is null the ids never match, so every button is Secondary; the chosen template's id
    /// travels in the "vorlage" query parameter.
    /// </summary>
    private static UiNode TemplateButton(Template t, Template? tpl, string route) =>
        Ui.Button(t.Name, route + "?vorlage=" + t.Id,
            t.Id == tpl?.Id ? UiButtonKind.Primary : UiButtonKind.Secondary, null, true);

    /// <summary>
    /// The person argument is ignored, so each call recomputes DocValues and every person gets the
    /// same values.
    /// </summary>
    private static Func<Person, Dictionary<string, string>> DocValuesFor(IPluginContext ctx, Doc d) =>
        _ => DocValues(ctx, d);

    // ---- Members --------------------------------------------------------------------------------
    private static UiNode ExtraFieldInput(IPluginContext ctx, Person? p, VereinSettings.Field f, int i) =>
        Ui.Input("x_" + i, f.Label, p != null && p.Extra.TryGetValue(f.Label, out var value) ? value : "", UiInputType.Text) with
        {
            Help = f.ForAll ? ctx.T("verein.admin.field.forAll") : ctx.T("verein.admin.field.boardOnly"),
        };

    /// <summary>
    /// Case-insensitive, so "Board" counts as already present when current holds "board".
    /// </summary>
    private static bool NotIn(IEnumerable<string> current, string role) =>
        !current.Contains(role, StringComparer.OrdinalIgnoreCase);

    // ---- Meetings -------------------------------------------------------------------------------
    private static Func<Person, Dictionary<string, string>> MeetingValuesFor(IPluginContext ctx, Meeting m) =>
        _ => MeetingValues(ctx, m);

    /// <summary>
    /// The option's value is the raw kind and only its label is translated.
    /// </summary>
    private static UiOption MeetingKindOption(IPluginContext ctx, string kind) =>
        Ui.Option(kind, MeetingKindLabel(ctx, kind));

    private static UiTableRow RsvpRow(IPluginContext ctx, IReadOnlyList<Rsvp> rsvps, Person p)
    {
        // Only the member's first RSVP counts, and any answer other than "yes" or "no", empty
        // included, is shown as maybe.
        var rsvp = rsvps.FirstOrDefault(x => x.MemberId == p.MemberId);
        return Ui.Row(p.Name,
            rsvp == null ? (object)Ui.Text("–")
            : rsvp.Answer == "yes" ? Ui.Badge(ctx.T("verein.admin.rsvp.yes"), UiTone.Success)
            : rsvp.Answer == "no" ? Ui.Badge(ctx.T("verein.admin.rsvp.no"), UiTone.Danger)
            : Ui.Badge(ctx.T("verein.admin.rsvp.maybe"), UiTone.Warning));
    }

    // ---- Events ---------------------------------------------------------------------------------
    private static UiNode PartCounts(IPluginContext ctx, IReadOnlyList<EventReply> replies,
        IReadOnlyList<Person> people, IReadOnlyList<string> board, Event e)
    {
        // Events that don't ask for participation show a dash instead of counts.
        if (!e.Ask) return Ui.Muted("–");
        // Keeps the first reply per member, so duplicate replies are counted once.
        var mine = replies.Where(r => r.EventId == e.Id)
            .GroupBy(r => r.MemberId)
            .ToDictionary(g => g.Key, g => g.First().Answer);
        // Materialized because it is enumerated twice below.
        var asked = VereinStore.Asked(people, e, board).ToList();
        var open = asked.Count(p => !mine.ContainsKey(p.MemberId));
        // Replies from people outside asked are ignored. For example, with 5 asked and replies
        // from 3 of them, two of which are "yes", the badge gets 2 and 2 open and stays Warning
        // until open reaches 0.
        return Ui.Badge(ctx.T("verein.admin.ev.partCounts",
                asked.Count(p => mine.TryGetValue(p.MemberId, out var answer) && answer == "yes"), open),
            open > 0 ? UiTone.Warning : UiTone.Success);
    }

    /// <summary>
    /// The row's filter text joins title, kind and place, and the status badge gives draft
    /// precedence over cancelled, then public.
    /// </summary>
    private static UiTableRow EventRow(IPluginContext ctx, IReadOnlyList<EventReply> replies,
        IReadOnlyList<Person> people, IReadOnlyList<string> board, List<string> kinds, Event e) =>
        Ui.RowFor(e.Title + " " + e.Kind + " " + e.Place,
            Ui.Link(e.Title, "/admin/p/verein/events/" + e.Id, false),
            V.When(ctx, e.Starts, true),
            e.Kind,
            e.Place,
            PartCounts(ctx, replies, people, board, e),
            e.Draft ? Ui.Badge(ctx.T("verein.admin.minutes.draft"), UiTone.Warning)
            : e.Cancelled ? Ui.Badge(ctx.T("verein.admin.ev.cancelled"), UiTone.Danger)
            : e.Public ? Ui.Badge(ctx.T("verein.admin.ev.public"), UiTone.Success)
            : Ui.Badge(ctx.T("verein.admin.ev.internal"), UiTone.Muted))
        with
        {
            // An empty or unknown kind makes FindIndex return -1; tag "k-1" matches no filter key,
            // so such an event shows only under "all kinds".
            Tags = "k" + kinds.FindIndex(k => string.Equals(k, e.Kind, StringComparison.OrdinalIgnoreCase)),
        };

    private static Func<EventReply, bool> RepliedBy(long who) => r => r.MemberId == who;

    /// <summary>
    /// Only asked people count, and the answer must match exactly.
    /// </summary>
    private static int CountAnswer(List<Person> asked, Dictionary<long, EventReply> replies, string answer) =>
        asked.Count(p => replies.TryGetValue(p.MemberId, out var r) && r.Answer == answer);

    private static bool HasReplied(Dictionary<long, EventReply> replies, Person p) =>
        replies.ContainsKey(p.MemberId);

    private static UiTableRow ReplyRow(IPluginContext ctx, Dictionary<long, EventReply> replies,
        Dictionary<long, Person> byId, UiOption[] choices, Person p)
    {
        replies.TryGetValue(p.MemberId, out var reply);
        // The suffix appears only when someone other than the member entered the reply and that id
        // is in byId; a By of 0, the member's own id or an unknown id leaves it empty.
        var by = reply == null || reply.By == 0L || reply.By == p.MemberId ? ""
            : byId.TryGetValue(reply.By, out var other) ? " (" + ctx.T("verein.admin.byX", other.First) + ")" : "";
        // The form posts "setreply" with the member id in invariant digits, and the select starts
        // on the current answer or empty when there is no reply.
        return Ui.RowFor(p.Name,
            p.Name + (p.Child ? " (" + ctx.T("verein.admin.badge.child") + ")" : ""),
            reply == null ? Ui.Badge(ctx.T("verein.admin.ans.open"), UiTone.Warning)
            : reply.Answer == "yes" ? Ui.Badge(ctx.T("verein.admin.rep.yes"), UiTone.Success)
            : reply.Answer == "no" ? Ui.Badge(ctx.T("verein.admin.rep.no"), UiTone.Danger)
            : Ui.Badge(ctx.T("verein.admin.rep.maybe"), UiTone.Neutral),
            reply == null ? "" : VereinStore.NoteOf(reply),
            V.Stamp(ctx, reply?.At) + by,
            Ui.Form(new UiNode[]
            {
                Ui.Hidden("action", "setreply"),
                Ui.Hidden("member", p.MemberId.ToString(CultureInfo.InvariantCulture)),
                Ui.Select("answer", ctx.T("verein.admin.col.answer"), reply?.Answer ?? "", choices),
                Ui.Submit("OK", UiButtonKind.Secondary, null, null, null, null, true),
            }));
    }

    // ---- Uploads --------------------------------------------------------------------------------
    private static bool ShowUpload(bool pendingOnly, Upload x) => !pendingOnly || !x.Approved;

    private static UiNode UploadEventForm(IPluginContext ctx, Dictionary<long, Event> events, bool pendingOnly, Upload x)
    {
        // An event id of 0, or one missing from events, leaves no event preselected.
        Event? ev = x.EventId > 0L && events.TryGetValue(x.EventId, out var found) ? found : null;
        // With pendingOnly set, the form also posts status "offen", so the request carries the
        // pending-only view.
        return Ui.Form(new UiNode[]
        {
            Ui.Hidden("action", "event"),
            Ui.Hidden("id", IdOf(x)),
            pendingOnly ? Ui.Hidden("status", "offen") : null,
            EventField(ctx, ev, events.Values),
        });
    }

    /// <summary>
    /// A thumbnail appears only for extensions V.IsImage accepts, checked in lowercase. The title
    /// falls back to the file name, the date uses Taken when it is set and Created otherwise, an
    /// unapproved upload shows as waiting whatever Shared says, and delete asks for confirmation.
    /// </summary>
    private static UiTableRow UploadRow(IPluginContext ctx, Dictionary<long, Event> events,
        Dictionary<long, string> people, bool pendingOnly, Upload x) =>
        Ui.RowFor(x.Title + " " + x.FileName,
            Ui.Inline(new UiNode[]
            {
                V.IsImage(Path.GetExtension(x.File).ToLowerInvariant())
                    ? Ui.Img("/admin/p/verein/uploads/" + x.Id, x.Title, 48)
                    : null,
                Ui.Link(Short(x.Title.Length > 0 ? x.Title : x.FileName), "/admin/p/verein/uploads/" + x.Id, true),
            }),
            people.TryGetValue(x.MemberId, out var name) ? name : "–",
            x.Taken.Length > 0 ? V.Date(ctx, x.Taken) : V.Stamp(ctx, x.Created),
            UploadEventForm(ctx, events, pendingOnly, x),
            !x.Approved ? Ui.Badge(ctx.T("verein.admin.up.waiting"), UiTone.Warning)
            : x.Shared ? Ui.Badge(ctx.T("verein.admin.up.allMembers"), UiTone.Success)
            : Ui.Badge(ctx.T("verein.admin.up.private"), UiTone.Neutral),
            Ui.Inline(new UiNode[]
            {
                x.Approved ? null : Act(ctx.T("verein.admin.up.approve"),
                    new Dictionary<string, string> { ["action"] = "approve", ["id"] = IdOf(x) },
                    UiButtonKind.Primary, null, "ti-check"),
                Ui.Action(x.Shared ? ctx.T("verein.admin.up.makePrivate") : ctx.T("verein.admin.up.makeShared"),
                    new Dictionary<string, string> { ["action"] = "share", ["id"] = IdOf(x) },
                    UiButtonKind.Secondary, null, x.Shared ? "ti-lock" : "ti-world"),
                Act(ctx.T("verein.admin.delete"),
                    new Dictionary<string, string> { ["action"] = "delete", ["id"] = IdOf(x) },
                    UiButtonKind.Danger, ctx.T("verein.admin.up.deleteConfirm"), "ti-trash"),
            }));

    // ---- Event lookup ---------------------------------------------------------------------------
    private static string EventSearchText(IPluginContext ctx, Event e)
    {
        // Reads the two digits after the fifth character as a month; NumberStyles.None rejects
        // signs and spaces, and a short Day or a month outside 1–12 yields an empty string. Both
        // VereinInstagram's and the localized month names are added so either wording matches.
        var month = e.Day.Length >= 7 &&
            int.TryParse(e.Day.Substring(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m) &&
            m >= 1 && m <= 12
            ? VereinInstagram.MonthNames[m - 1] + " " + e.Day.Substring(0, 4) + " " + V.MonthNames(ctx)[m - 1] + " " + e.Day.Substring(0, 4)
            : "";
        // Combines the invariant and the localized date forms, then lowercases the whole text.
        return (e.Title + " " + e.Kind + " " + e.Place + " " + V.Date(e.Starts) + " " + V.Date(ctx, e.Starts) + " " + month)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Ordinal, case-sensitive matching against lowercased text, so words with capitals never
    /// match; an empty word array matches every event. The text is rebuilt for each word.
    /// </summary>
    private static bool MatchesAll(IPluginContext ctx, string[] words, Event e) =>
        words.All(w => EventSearchText(ctx, e).Contains(w, StringComparison.Ordinal));

    /// <summary>
    /// Ordinal string comparison, so an event whose last day equals today still counts as upcoming;
    /// the order is only chronological when both strings share one fixed-width, year-first format.
    /// </summary>
    private static bool IsUpcoming(string today, Event e) => string.CompareOrdinal(e.LastDay, today) >= 0;

    private static (Event Ev, string Label) Labelled(IPluginContext ctx, Event e, bool upcoming) =>
        (e, upcoming ? ctx.T("verein.admin.lookup.upcoming") : ctx.T("verein.admin.lookup.past"));

    private static UiLookupItem EventLookupItem(IPluginContext ctx, (Event Ev, string Label) x)
    {
        // Cancelled takes precedence over draft, and the kind is added only when it isn't empty.
        var meta = V.Date(ctx, x.Ev.Starts)
            + (x.Ev.Kind.Length > 0 ? " · " + x.Ev.Kind : "")
            + (x.Ev.Cancelled ? " · " + ctx.T("verein.admin.ev.cancelled")
               : x.Ev.Draft ? " · " + ctx.T("verein.admin.minutes.draft") : "");
        // The event id, written in invariant digits, serves as the item's key.
        return Ui.LookupItem(x.Ev.Id.ToString(CultureInfo.InvariantCulture), x.Ev.Title, meta, x.Label);
    }
}
