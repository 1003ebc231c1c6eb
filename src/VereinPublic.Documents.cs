/*
 * Renders and handles the member pages for club documents and meetings, and builds the date
 * listings. Every handler first calls GateAsync, which either yields the signed-in member or a
 * finished result that ends the request. The document or meeting is then loaded through a
 * VereinStore over ctx.Data and checked against the member's audience before anything is shown,
 * printed or streamed. The document page reads the member's existing answer, accepts a single POST
 * answer while none exists, and otherwise builds HTML in a StringBuilder that ShellAsync wraps.
 * EventList and AgendaAsync turn event lists into markup; the agenda groups rows by month and
 * offers one-click attendance forms.
 */
using System.Text;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Verein;

/// <summary>Die Mitteilungen, die der Verein für seine Mitglieder bestimmt.</summary>
public static partial class VereinPublic
{
    private static async Task<PluginResult> DocAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, gate) = await GateAsync(ctx, ct);
        if (gate is not null) return gate;
        var store = new VereinStore(ctx.Data);
        var doc = await store.DocAsync(Id(ctx), ct);
        // Archived documents and documents outside the member's audience are hidden from everyone
        // here. Unlike the file and PDF routes, board membership grants no exception on this page.
        if (doc is null || doc.Archived || !VereinStore.InAudience(who.Person, doc.Audience, VereinSettings.BoardList(ctx)))
            return PluginResult.NotFound();   // unveröffentlicht: 404, nicht 403 – wie der Beitrag

        // Only the first stored answer for this document counts. Once it exists, the page shows a
        // receipt instead of the form, and later POSTs are ignored.
        var mine = (await store.AnswersOfMemberAsync(who.Person.MemberId, ct)).FirstOrDefault(a => a.DocId == doc.Id);
        string? noted = null;
        // A POST that arrives after an answer already exists is not processed; it falls through
        // and renders the receipt.
        if (ctx.Request.IsPost && mine is null)
        {
            // A "read" document can never be declined. A decline action sent for one is handled
            // like an accept, so it still needs the tick.
            bool decline = ctx.Request.Action == "decline" && doc.Kind != "read";
            // Clipped to 120 characters, the same limit as the input's maxlength.
            string typed = V.Clip(ctx.Request.F("signature"), 120);

            // The checks run in order: tick first, then the typed name for "sign" documents. A
            // decline skips both. A failed check stores nothing and sets noted, which the
            // re-rendered form shows.
            if (!decline && !V.Checked(ctx.Request.F("agree")))
                noted = doc.Kind == "read" ? ctx.T("verein.pub.err.confirmRead") : ctx.T("verein.pub.err.tick");
            else if (!decline && doc.Kind == "sign" && !SameName(typed, who.Person.Name))
                noted = ctx.T("verein.pub.err.signName", who.Person.Name);
            else
            {
                // The typed signature is stored only for an accepted "sign" document; every other
                // answer stores an empty signature. The client IP is saved with the answer.
                await store.AnswerAsync(doc.Id, who.Person.MemberId, decline ? "declined" : "accepted",
                    doc.Kind == "sign" && !decline ? typed : "", ctx.Request.ClientIp, ct);
                ctx.Log($"Dokument #{doc.Id} „{doc.Title}“: {(decline ? "abgelehnt" : "angenommen")} von {who.Person.Name}");
                // Redirecting after a successful POST means a reload cannot submit the answer a
                // second time.
                return PluginResult.Redirect(Base + "/dokumente?ok=antwort");
            }
        }

        var b = new StringBuilder();
        b.Append("<p><a href=\"").Append(Base).Append("/dokumente\">← ").Append(V.H(ctx.T("verein.pub.allDocs"))).Append("</a></p><article class=\"vm-card vm-doc\">");
        // The "please by" hint appears only when a due date is set.
        b.Append("<p class=\"vm-kicker\">").Append(V.H(KindLabel(ctx, doc.Kind)))
         .Append(doc.Due.Length > 0 ? " · " + V.H(ctx.T("verein.pub.pleaseBy", V.Date(ctx, doc.Due))) : "").Append("</p>");
        b.Append("<div class=\"vm-text\">").Append(V.Paragraphs(doc.Body)).Append("</div>");
        // The download link appears only when a file is stored. Its label falls back to a generic
        // text when the file has no display name.
        if (doc.File.Length > 0)
            b.Append("<p><a class=\"vm-btn ghost\" href=\"").Append(Base).Append("/dokumente/").Append(doc.Id).Append("/datei\"><i class=\"ti ti-download\"></i> ")
             .Append(V.H(doc.FileName.Length > 0 ? doc.FileName : ctx.T("verein.pub.openFile"))).Append("</a></p>");
        b.Append("<p><a class=\"vm-btn ghost small\" href=\"").Append(Base).Append("/dokumente/").Append(doc.Id)
         .Append("/pdf\" target=\"_blank\" rel=\"noopener\"><i class=\"ti ti-printer\"></i> ").Append(V.H(ctx.T("verein.pub.pdf"))).Append("</a></p>");
        b.Append("</article>");

        if (mine is not null)
        {
            // Accepted "sign" answers show the stored signature and time. Accepted "read" or
            // confirm answers use their own text key. Any other status is shown in the error style
            // as a decline.
            b.Append(mine.Status == "accepted"
                ? Ok(doc.Kind == "sign"
                    ? ctx.T("verein.pub.signedAsOn", mine.Signature, V.Stamp(ctx, mine.At))
                    : ctx.T(doc.Kind == "read" ? "verein.pub.readOnFull" : "verein.pub.confirmedOnFull", V.Stamp(ctx, mine.At)))
                : "<div class=\"vm-err\">" + V.H(ctx.T("verein.pub.declinedOnFull", V.Stamp(ctx, mine.At))) + "</div>");
        }
        else
        {
            // The form has no action, so it posts back to this URL and DocAsync handles it again.
            // The antiforgery token travels with it.
            b.Append("<form method=\"post\" class=\"vm-card vm-form vm-answer\">").Append(ctx.Antiforgery);
            // This message comes from a rejected POST on this same request; nothing was stored.
            if (noted is not null) b.Append(Err(noted));
            string sentence = doc.Kind switch { "read" => ctx.T("verein.pub.agree.read"), "sign" => ctx.T("verein.pub.agree.sign"), _ => ctx.T("verein.pub.agree.confirm") };
            b.Append("<label class=\"vm-check\"><input type=\"checkbox\" name=\"agree\" value=\"1\"> <span>").Append(V.H(sentence)).Append("</span></label>");
            // The signature field exists only for "sign" documents. Its placeholder shows the
            // exact name that SameName will compare against.
            if (doc.Kind == "sign")
                b.Append("<label class=\"vm-field\"><span>").Append(V.H(ctx.T("verein.pub.signatureLabel"))).Append("</span>")
                 .Append("<input name=\"signature\" autocomplete=\"name\" placeholder=\"").Append(V.H(who.Person.Name)).Append("\" maxlength=\"120\"><small>")
                 .Append(V.H(ctx.T("verein.pub.signatureHelp"))).Append("</small></label>");
            b.Append("<div class=\"vm-actions\"><button class=\"vm-btn\" type=\"submit\" name=\"action\" value=\"accept\">")
             .Append(V.H(ctx.T(doc.Kind switch { "sign" => "verein.pub.btn.sign", "read" => "verein.pub.btn.read", _ => "verein.pub.btn.confirm" }))).Append("</button>");
            // No decline button for "read" documents, matching the rule applied to the POST.
            if (doc.Kind != "read")
                b.Append("<button class=\"vm-btn ghost\" type=\"submit\" name=\"action\" value=\"decline\" data-confirm=\"")
                 .Append(V.H(ctx.T("verein.pub.declineConfirm"))).Append("\">").Append(V.H(ctx.T("verein.pub.decline"))).Append("</button>");
            b.Append("</div></form>");
        }
        return await ShellAsync(ctx, who, "docs", doc.Title, b.ToString(), ct);
    }

    /// <summary>Was getippt wurde, muss zum hinterlegten Namen passen – nicht aufs Zeichen: Groß- und Kleinschreibung
    /// und doppelte Leerzeichen zählen nicht. Beide Seiten werden gleich aufbereitet, bevor sie verglichen werden.</summary>
    private static bool SameName(string typed, string name)
    {
        // Normalize turns to Unicode form C, splits only on plain spaces while dropping empty pieces,
        // rejoins with single spaces and lowercases invariantly. For example, "  Anna   MÜLLER "
        // becomes "anna müller". Tabs and other whitespace are not collapsed.
        static string Normalize(string s) => string.Join(' ', s.Normalize(System.Text.NormalizationForm.FormC)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // Input shorter than three characters after trimming is always rejected, whatever the
        // stored name is.
        return typed.Trim().Length >= 3 && Normalize(typed) == Normalize(name);
    }

    private static async Task<PluginResult> DocFileAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, gate) = await GateAsync(ctx, ct);
        if (gate is not null) return gate;
        var doc = await new VereinStore(ctx.Data).DocAsync(Id(ctx), ct);
        // Board members bypass the archive and audience checks. A document without a stored file
        // always returns 404, including for the board.
        if (doc is null || doc.File.Length == 0 || (!who.Board && (doc.Archived || !VereinStore.InAudience(who.Person, doc.Audience, VereinSettings.BoardList(ctx)))))
            return PluginResult.NotFound();
        // The stored path decides the content type, and the document's own file name is used for
        // the download.
        return await ServeAsync(ctx, doc.File, doc.FileName, doc.FileType, ct);
    }

    private static async Task<PluginResult> DocPdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, gate) = await GateAsync(ctx, ct);
        if (gate is not null) return gate;
        var store = new VereinStore(ctx.Data);
        var doc = await store.DocAsync(Id(ctx), ct);
        // Same access rule as the file route, but no stored file is required, because the PDF is
        // generated.
        if (doc is null || (!who.Board && (doc.Archived || !VereinStore.InAudience(who.Person, doc.Audience, VereinSettings.BoardList(ctx)))))
            return PluginResult.NotFound();

        // Die eigene Antwort des Mitglieds – Datum und Stand – kommt mit aufs Papier.
        var all = await store.AnswersOfMemberAsync(who.Person.MemberId, ct);
        // mine is null when the member has not answered; the printout is built either way.
        var mine = all.FirstOrDefault(a => a.DocId == doc.Id);
        return VereinPrint.Result(
            VereinPrint.Document(await VereinPrint.LetterheadAsync(ctx, ct), doc, mine),
            doc.Title);
    }

    private static async Task<PluginResult> MeetingPdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, gate) = await GateAsync(ctx, ct);
        if (gate is not null) return gate;
        var m = await new VereinStore(ctx.Data).MeetingAsync(Id(ctx), ct);
        // Meetings have no archive flag. The board sees every meeting, and everyone else only
        // those in their audience.
        if (m is null || (!who.Board && !VereinStore.InAudience(who.Person, m.Audience, VereinSettings.BoardList(ctx))))
            return PluginResult.NotFound();

        // Any value of "teil" other than "protokoll", including a missing one, prints the
        // invitation.
        string part = ctx.Request.Q("teil");
        bool minutes = part == "protokoll";
        // Minutes are printable only when they are marked "final" and contain more than
        // whitespace; otherwise 404.
        if (minutes && (m.MinutesStatus != "final" || m.Minutes.Trim().Length == 0))
            return PluginResult.NotFound();    // erst die festgestellte Fassung gilt als Protokoll
        return VereinPrint.Result(
            VereinPrint.Meeting(await VereinPrint.LetterheadAsync(ctx, ct), m, minutes),
            ctx.T(minutes ? "verein.pub.minutesOf" : "verein.pub.invitationOf", m.Title));
    }

    /// <summary>
    /// Shared by the document file route and other internal callers. It streams a stored file and
    /// returns 404 when the storage cannot open it.
    /// </summary>
    internal static async Task<PluginResult> ServeAsync(IPluginContext ctx, string file, string name, string type, CancellationToken ct)
    {
        var stream = await ctx.Files.OpenAsync(file, ct);
        if (stream is null) return PluginResult.NotFound();
        // The extension of the stored path, not of the display name, decides the MIME type and
        // whether the file opens inline. For example, "x.pdf" opens inline with no download name,
        // while "x.docx" is sent with V.SafeName(name) as the attachment name.
        string ext = Path.GetExtension(file).ToLowerInvariant();
        bool inline = V.IsImage(ext) || ext == ".pdf";
        // An extension missing from V.Types is sent as application/octet-stream. A null name means
        // no download file name is given.
        return PluginResult.FromStream(stream, V.Types.TryGetValue(ext, out var t) ? t : "application/octet-stream",
                   inline ? null : V.SafeName(name))
            .WithHeader("X-Content-Type-Options", "nosniff")
            .WithHeader("Cache-Control", "private, max-age=3600")                  // geschützt bleibt es geschützt
            .WithHeader("Content-Security-Policy", "default-src 'none'; img-src 'self'; style-src 'unsafe-inline'; sandbox");
    }

    /// <summary>Was ein Dokument abverlangt: bestätigen, lesen oder unterschreiben.</summary>
    private static string KindLabel(IPluginContext ctx, string kind) => ctx.T(kind switch { "sign" => "verein.pub.kind.sign", "read" => "verein.pub.kind.read", _ => "verein.pub.kind.confirm" });
    /// <summary>
    /// Builds a text key from the kind. Unknown kinds fall back to "confirm", and "By" is appended
    /// when a due date exists; for example, a "sign" document with a due date uses
    /// "verein.pub.task.signBy".
    /// </summary>
    private static string TaskLabel(IPluginContext ctx, Doc d)
    {
        string task = d.Kind switch { "sign" => "sign", "read" => "read", _ => "confirm" };
        return d.Due.Length > 0
            ? ctx.T("verein.pub.task." + task + "By", V.Date(ctx, d.Due))
            : ctx.T("verein.pub.task." + task);
    }

    /// <summary>Versammlungen, die dieses Mitglied angehen. Der Vorstand sieht alle.</summary>
    private static async Task<List<Meeting>> MeetingsForAsync(IPluginContext ctx, VereinStore store, Who who, CancellationToken ct)
    {
        var board = VereinSettings.BoardList(ctx);
        // The board list is read once and reused for every meeting in the filter.
        return (await store.MeetingsAsync(ct)).Where(m => who.Board || VereinStore.InAudience(who.Person, m.Audience, board)).ToList();
    }

    /// <summary>
    /// Any answer other than "yes" or "no", including an empty one, is labelled as maybe.
    /// </summary>
    private static string AnswerLabel(IPluginContext ctx, string a) => a switch
    {
        "yes" => ctx.T("verein.pub.rsvp.yes"),
        "no"  => ctx.T("verein.pub.rsvp.no"),
        _     => ctx.T("verein.pub.rsvp.maybe"),
    };

    /// <summary>Wessen Antwort noch fehlt: eine offene Abfrage, und auf einen der Namen, die sie angeht, ist noch keine Antwort gekommen.</summary>
    private static async Task<List<Event>> OpenRepliesAsync(IPluginContext ctx, VereinStore store, Person me, CancellationToken ct)
    {
        // Only events whose reply window is open as of V.Today are kept.
        var events = (await store.EventsAsync(ct)).Where(e => e.ReplyOpen(V.Today)).ToList();
        // Returning early skips loading people and replies when nothing is open.
        if (events.Count == 0) return events;
        var people = await store.PeopleAsync(ct);
        var board = VereinSettings.BoardList(ctx);
        // Replies are reduced to (event, member) pairs. What was answered does not matter, only
        // that an answer exists.
        var replied = (await store.AllRepliesAsync(ct)).Select(r => (r.EventId, r.MemberId)).ToHashSet();
        // An event stays when any person the member answers for lacks a reply. For example, if the
        // member and a child are both asked and only the member replied, the event remains open.
        return events.Where(e => VereinStore.AnswersFor(people, me, e, board).Any(p => !replied.Contains((e.Id, p.MemberId)))).ToList();
    }

    /// <summary>Die Termine als Liste mit Datum, Zeit, Ort und Hinweisen.</summary>
    internal static string EventList(IPluginContext ctx, IEnumerable<Event> events, bool internalBadge,
        bool memberLinks = false, ISet<long>? needsReply = null, bool publicLinks = false)
    {
        // The events are enumerated once, so the empty check and the loop share a single list.
        var items = events.ToList();
        if (items.Count == 0) return "<p class=\"vm-muted\">" + V.H(ctx.T("verein.pub.noDates")) + "</p>";
        var b = new StringBuilder("<ul class=\"vm-events\">");
        foreach (var e in items)
        {
            var (day, month, weekday) = V.Badge(ctx, e.Starts);
            // Title links: member links take precedence. Public links apply only to public,
            // non-draft events, and all other titles are plain text.
            b.Append("<li class=\"").Append(e.Cancelled ? "is-cancelled" : "").Append("\">")
             .Append("<span class=\"vm-date\"><b>").Append(V.H(day)).Append("</b><small>").Append(V.H(month)).Append("</small><em>").Append(V.H(weekday)).Append("</em></span>")
             .Append("<span class=\"vm-ev\"><strong>")
             .Append(memberLinks ? "<a href=\"/mitglied/termine/" + e.Id + "\">" + V.H(e.Title) + "</a>"   // Agenda, Dateien, Antwort
                 : publicLinks && e.Public && !e.Draft ? "<a href=\"" + VereinEvents.PagePath(e.Id) + "\">" + V.H(e.Title) + "</a>"   // öffentliche Termine sind Inhalt der Website
                 : V.H(e.Title))
             .Append("</strong>");
            if (memberLinks && e.HasPlan)
                b.Append(" <span class=\"vm-badge ok\">").Append(V.H(ctx.T("verein.pub.plan"))).Append("</span>");
            // The reply badge appears only when the caller passed needsReply and it contains this
            // event. A required question gets the warning style.
            if (needsReply is not null && needsReply.Contains(e.Id))
                b.Append(e.AskRequired ? " <span class=\"vm-badge warn\">" + V.H(ctx.T("verein.pub.replyRequired")) + "</span>"
                    : " <span class=\"vm-badge\">" + V.H(ctx.T("verein.pub.areYouIn")) + "</span>");
            if (e.Cancelled) b.Append(" <span class=\"vm-badge err\">").Append(V.H(ctx.T("verein.pub.cancelled"))).Append("</span>");
            if (internalBadge && !e.Public) b.Append(" <span class=\"vm-badge\">").Append(V.H(ctx.T("verein.pub.internal"))).Append("</span>");
            b.Append("<small>").Append(V.H(V.When(ctx, e.Starts, true)));
            // The end is shown when it is set and differs from the start. If its first ten
            // characters match e.Day, only the last ", "-separated part of V.When is shown, so a
            // same-day end shows just its time.
            if (e.Ends.Length > 0 && e.Ends != e.Starts)
                b.Append(" – ").Append(V.H(e.Ends[..Math.Min(10, e.Ends.Length)] == e.Day ? V.When(ctx, e.Ends, true).Split(", ").Last() : V.When(ctx, e.Ends, true)));
            if (e.Place.Length > 0) b.Append(" · ").Append(V.H(e.Place));
            b.Append("</small>");
            if (e.Description.Length > 0) b.Append("<span class=\"vm-ev-text\">").Append(V.H(e.Description)).Append("</span>");
            if (e.Link.StartsWith("https://", StringComparison.Ordinal) || (e.Link.StartsWith('/') && !e.Link.StartsWith("//", StringComparison.Ordinal)))
                b.Append("<a href=\"").Append(V.H(e.Link)).Append("\">").Append(V.H(ctx.T("verein.pub.more"))).Append(" →</a>");
            b.Append("</span></li>");
        }
        return b.Append("</ul>").ToString();
    }

    /// <summary>Die Termine nach Monaten geordnet und für denjenigen beantwortbar, dem die Frage gilt.</summary>
    private static async Task<string> AgendaAsync(IPluginContext ctx, VereinStore store, Person me, IReadOnlyList<Event> events, string back, CancellationToken ct)
    {
        // Month headings are written whenever the month changes, so events must arrive sorted by
        // start to get one heading per month.
        if (events.Count == 0) return "<p class=\"vm-muted\">" + V.H(ctx.T("verein.pub.noDates")) + "</p>";
        // People and replies are loaded only when some non-cancelled event asks a question;
        // otherwise both collections stay empty.
        var asking = events.Any(e => e.Ask && !e.Cancelled);
        var people = asking ? await store.PeopleAsync(ct) : [];
        var board = VereinSettings.BoardList(ctx);
        // Keyed by (event, member). If a pair has several replies, the first one in store order
        // wins.
        var answers = asking ? (await store.AllRepliesAsync(ct)).GroupBy(r => (r.EventId, r.MemberId)).ToDictionary(g => g.Key, g => g.First().Answer) : [];
        var today = V.Today;

        var b = new StringBuilder("<div class=\"vm-agenda\">");
        string? month = null;
        foreach (var e in events)
        {
            string m = MonthTitle(ctx, e.Starts);
            if (m != month) { b.Append("<h3 class=\"vm-agenda-month\">").Append(V.H(m)).Append("</h3>"); month = m; }
            var (day, _, weekday) = V.Badge(ctx, e.Starts);
            b.Append("<div class=\"vm-agenda-row").Append(e.Cancelled ? " is-cancelled" : "").Append("\">")
             .Append("<a class=\"vm-agenda-main\" href=\"").Append(Base).Append("/termine/").Append(e.Id).Append("\">")
             .Append("<span class=\"vm-date sm\"><b>").Append(V.H(day)).Append("</b><em>").Append(V.H(weekday)).Append("</em></span>")
             .Append("<span class=\"vm-agenda-text\"><strong>").Append(V.H(e.Title));
            if (e.HasPlan) b.Append(" <i class=\"ti ti-list-details\" title=\"").Append(V.H(ctx.T("verein.pub.plan"))).Append("\" aria-label=\"").Append(V.H(ctx.T("verein.pub.plan"))).Append("\"></i>");
            b.Append("</strong>");
            var bits = new List<string>();
            // TimeOf can return an empty string, so time and place are joined only from the parts
            // that exist.
            var time = TimeOf(ctx, e);
            if (time.Length > 0) bits.Add(time);
            if (e.Place.Length > 0) bits.Add(e.Place);
            if (bits.Count > 0) b.Append("<small>").Append(V.H(string.Join(" · ", bits))).Append("</small>");
            if (e.Description.Length > 0)
                b.Append("<small class=\"vm-agenda-desc\">").Append(V.H(e.Description.Split('\n')[0].Trim())).Append("</small>");
            b.Append("</span></a>")
             .Append("<div class=\"vm-agenda-side\">");
            if (!e.Public) b.Append("<span class=\"vm-badge\">").Append(V.H(ctx.T("verein.pub.internal"))).Append("</span>");
            if (e.Cancelled) b.Append("<span class=\"vm-badge err\">").Append(V.H(ctx.T("verein.pub.cancelled"))).Append("</span>");
            else if (e.Ask)
            {
                // These are the persons this member answers for on this event, as decided by
                // AnswersFor.
                var pending = VereinStore.AnswersFor(people, me, e, board);
                bool open = e.ReplyOpen(today);
                // The two-button form appears only when the member alone is asked and replies are
                // still open. Other cases show a count or nothing.
                if (pending.Count == 1 && pending[0].Id == me.Id && open)
                {
                    // Eine Frage an mich allein – der häufigste Fall: zwei Tasten reichen.
                    // Ohne JavaScript sendet das Formular wie gewohnt (POST).
                    var self = pending[0];
                    // mine stays null when this person has not replied yet.
                    answers.TryGetValue((e.Id, self.MemberId), out var mine);
                    if (e.AskRequired && mine is null)
                        b.Append("<span class=\"vm-badge warn\">").Append(V.H(ctx.T("verein.pub.required"))).Append("</span>");
                    // The form posts to the event page with action "reply" and a return target.
                    // Both buttons share the name "a." plus the person Id, so only the clicked
                    // button's value is sent.
                    b.Append("<form method=\"post\" action=\"").Append(Base).Append("/termine/").Append(e.Id)
                     .Append("\" class=\"vm-quick\" aria-label=\"").Append(V.H(ctx.T("verein.pub.areYouIn"))).Append("\">")
                     .Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"reply\"><input type=\"hidden\" name=\"back\" value=\"").Append(back).Append("\">")
                     .Append("<button class=\"vm-pick yes").Append(mine == "yes" ? " on" : "").Append("\" name=\"a.").Append(self.Id).Append("\" value=\"yes\" aria-pressed=\"").Append(mine == "yes" ? "true" : "false").Append("\"><i class=\"ti ti-check\" aria-hidden=\"true\"></i> ").Append(V.H(ctx.T("verein.pub.in"))).Append("</button>")
                     .Append("<button class=\"vm-pick no").Append(mine == "no" ? " on" : "").Append("\" name=\"a.").Append(self.Id).Append("\" value=\"no\" aria-pressed=\"").Append(mine == "no" ? "true" : "false").Append("\">").Append(V.H(ctx.T("verein.pub.out"))).Append("</button></form>");
                    // "maybe" has no button here, so an earlier maybe answer is shown as a badge
                    // next to the form.
                    if (mine == "maybe")
                        b.Append("<span class=\"vm-badge warn\">").Append(V.H(ctx.T("verein.pub.maybe"))).Append("</span>");
                }
                else if (pending.Count > 0)
                {
                    // got counts how many pending persons have a reply. For example, with three
                    // persons and two replies, an open question shows a "2 of 3" link. When all
                    // have replied, an "answered" badge shows even after closing. A closed,
                    // incomplete question shows nothing.
                    int got = pending.Count(x => answers.ContainsKey((e.Id, x.MemberId)));
                    b.Append(got == pending.Count ? "<span class=\"vm-badge ok\">" + V.H(ctx.T("verein.pub.answered")) + "</span>"
                        : open ? "<a class=\"vm-badge" + (e.AskRequired ? " warn" : "") + "\" href=\"/mitglied/termine/" + e.Id + "\">" + V.H(ctx.T("verein.pub.nOfAnswered", got, pending.Count)) + " →</a>"
                        : "");
                }
            }
            b.Append("</div></div>");
        }
        // QuickScript is appended once after the whole agenda, not once per form.
        return b.Append("</div>").Append(QuickScript).ToString();
    }

    private static string MonthTitle(IPluginContext ctx, string starts)
    {
        // Expects starts in the form "yyyy-MM…": characters 5–6 are the month and the first four
        // the year. A short string, signs, spaces or a month outside 1–12 give an empty title.
        if (starts.Length < 7 || !int.TryParse(starts[5..7], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var month) || month is < 1 or > 12) return "";
        return V.MonthNames(ctx)[month - 1] + " " + starts[..4];
    }

    private static string TimeOf(IPluginContext ctx, Event e)
    {
        // Hm reads characters 11–15 as HH:mm when the string has at least 16 characters. A time of
        // exactly "00:00" counts as no time.
        static string? Hm(string s) => s.Length >= 16 && s[11..16] != "00:00" ? s[11..16] : null;
        // Uhr: so in der Sprache des Portals.
        string Clock(string t) => ctx.T("verein.pub.clock", t);
        string? a = Hm(e.Starts);
        // The event spans several days when the date part of the end differs from e.Day.
        bool spans = e.Ends.Length >= 10 && e.Ends[..10] != e.Day;
        if (spans)
        {
            var end = V.When(ctx, e.Ends, true);
            // For a multi-day event, the start time (if any) is followed by the "until" text with
            // the full end.
            return (a is null ? "" : Clock(a) + " ") + ctx.T("verein.pub.untilDay", end);
        }
        string b = e.Ends.Length > 0 ? Hm(e.Ends) ?? "" : "";
        // Same day: an end time that differs gives a range such as Clock("19:00–21:30"). A start
        // without a time gives an empty result even if the end has one.
        return a is null ? "" : b.Length > 0 && b != a ? Clock(a + "–" + b) : Clock(a);
    }
}
