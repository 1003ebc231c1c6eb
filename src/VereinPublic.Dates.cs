/*
 * Renders the signed-in member pages: the combined list of dates and meetings, a single event with
 * its reply form and photos, and a single meeting with RSVP buttons, agenda and final minutes.
 * Every page handler first calls GateAsync and returns its denial early. It then loads what it
 * needs through a VereinStore over ctx.Data, builds HTML in a StringBuilder with user text escaped
 * by V.H, and wraps it with ShellAsync. POST branches write through the store and then redirect,
 * or return JSON for ajax calls, instead of rendering. Board members also get counted, grouped
 * answer lists.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Verein;

/// <summary>Membertools für angemeldete Mitglieder unter /mitglied: Termine, Sitzungen mit Einladung(PDF), Dateien, Profil.</summary>
public static partial class VereinPublic
{
    /// <summary>
    /// Lists up to 100 upcoming events and the viewer's meetings. Meetings are split by the date
    /// prefix of Starts compared with V.Today. A meeting dated today that is not "held" appears
    /// under upcoming. A meeting from an earlier day appears under past whatever its status.
    /// </summary>
    private static async Task<PluginResult> DatesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, deny) = await GateAsync(ctx, ct);
        if (deny is not null) return deny;
        var store = new VereinStore(ctx.Data);
        var events = await store.UpcomingAsync(V.Today, false, 100, ct);
        var meetings = await MeetingsForAsync(ctx, store, who, ct);
        // Maps each meeting id to this member's RSVP answer for the row labels. ToDictionary
        // expects at most one RSVP per meeting for the member, and a second one for the same
        // meeting would throw.
        var rsvps = (await store.RsvpsOfMemberAsync(who.Person.MemberId, ct)).ToDictionary(r => r.MeetingId, r => r.Answer);
        // The ordinal comparison of the first ten characters orders dates correctly because Starts
        // begins with a yyyy-MM-dd date, as the ParseExact calls below require. A Starts value
        // shorter than ten characters is compared whole. Upcoming meetings run oldest first, and
        // past ones run newest first, capped at 20.
        var upcoming = meetings.Where(m => m.Status != "held" && string.CompareOrdinal(m.Starts.Length >= 10 ? m.Starts[..10] : m.Starts, V.Today) >= 0).OrderBy(m => m.Starts).ToList();
        var past = meetings.Where(m => string.CompareOrdinal(m.Starts.Length >= 10 ? m.Starts[..10] : m.Starts, V.Today) < 0).OrderByDescending(m => m.Starts).Take(20).ToList();

        var sb = new StringBuilder(Notice(ctx));
        sb.Append("<p class=\"vm-actions\"><a class=\"vm-btn ghost small\" href=\"").Append(Base).Append("/kalender\"><i class=\"ti ti-calendar-month\" aria-hidden=\"true\"></i> ").Append(V.H(ctx.T("verein.cal.open"))).Append("</a></p>");
        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-calendar-event\"></i> ").Append(V.H(ctx.T("verein.pub.dates"))).Append("</h2>");
        // The "termine" key passed here is one of the back values that EventAsync's POST branch
        // maps to the dates list.
        sb.Append(await AgendaAsync(ctx, store, who.Person, events, "termine", ct));
        sb.Append("</section>");
        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-users-group\"></i> ").Append(V.H(ctx.T("verein.pub.meetings"))).Append("</h2>");
        // Each upcoming row shows the day in the culture's month-day pattern and the time after
        // the date without the hour's leading zero, so "09:30" becomes "9:30"; 00:00 counts as no
        // time, as in TimeOf. It also shows a status badge and the member's RSVP word, where null
        // is passed when the member has not answered.
        if (upcoming.Count == 0) sb.Append("<p class=\"vm-muted\">").Append(V.H(ctx.T("verein.pub.noMeeting"))).Append("</p>");
        else sb.Append("<div class=\"vm-rows\">").Append(string.Concat(upcoming.Select(m => "<a class=\"vm-row\" href=\"" + Base + "/sitzungen/" + m.Id + "\"><div class=\"vm-num\"><span>" + DateTime.ParseExact(m.Starts[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString(ctx.Culture.DateTimeFormat.MonthDayPattern, ctx.Culture) + "</span><strong>" + V.H(m.Starts.Length >= 16 && m.Starts[11..16] != "00:00" ? m.Starts[(m.Starts[11] == '0' ? 12 : 11)..16] : "") + "</strong></div><div><strong>" + V.H(m.Title) + "</strong> " + Badge(ctx, m.Status, m.Kind) + "<small>" + (m.Place.Length > 0 ? V.H(m.Place) + " · " : "") + RsvpWord(ctx, rsvps.TryGetValue(m.Id, out var a) ? a : null) + "</small></div><i class=\"ti ti-chevron-right\"></i></a>"))).Append("</div>");
        // Past meetings show only the date, the title and the kind label, with no time, badge or
        // RSVP.
        if (past.Count > 0) sb.Append("<h3>").Append(V.H(ctx.T("verein.pub.pastMeetings"))).Append("</h3><div class=\"vm-rows\">").Append(string.Concat(past.Select(m => "<a class=\"vm-row past\" href=\"" + Base + "/sitzungen/" + m.Id + "\"><div class=\"vm-num\"><span>" + DateTime.ParseExact(m.Starts[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString(ctx.Culture.DateTimeFormat.MonthDayPattern, ctx.Culture) + "</span></div><div><strong>" + V.H(m.Title) + "</strong><small>" + V.H(VereinAdmin.MeetingKindLabel(ctx, m.Kind)) + "</small></div></a>"))).Append("</div>");
        sb.Append("</section>");
        return await ShellAsync(ctx, who, "dates", ctx.T("verein.pub.datesMeetings"), sb.ToString(), ct);
    }

    /// <summary>
    /// Shows one event, and on POST stores the replies for the viewer and the people they answer
    /// for. Drafts are answered with 404 just like unknown ids. People and the answerable list are
    /// only loaded when the event asks for replies; otherwise mine stays empty.
    /// </summary>
    private static async Task<PluginResult> EventAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, deny) = await GateAsync(ctx, ct);
        if (deny is not null) return deny;
        var store = new VereinStore(ctx.Data);
        var e = await store.EventAsync(Id(ctx), ct);
        if (e is null || e.Draft) return PluginResult.NotFound();
        var people = e.Ask ? await store.PeopleAsync(ct) : Array.Empty<Person>();
        var board = VereinSettings.BoardList(ctx);
        var mine = e.Ask ? VereinStore.AnswersFor(people, who.Person, e, board) : new List<Person>();

        // Antwort: direkt vom Termin (?ajax=1 aus dem Dashboard oder Formular).
        if (ctx.Request.IsPost)
        {
            // A POST with another action, after the reply window has closed, or with nobody to
            // answer for is ignored and redirected back to the event page.
            if (ctx.Request.Action != "reply" || !e.ReplyOpen(V.Today) || mine.Count == 0)
                return PluginResult.Redirect("/mitglied/termine/" + e.Id);
            // When the form holds no "n." note field, as in an answer-only ajax post, the existing
            // notes are read first so saving the answers does not blank them. A full form with
            // note inputs sets before to null, and the notes are taken from the form instead.
            var before = ctx.Request.Form.Keys.Any(k => k.StartsWith("n.", StringComparison.Ordinal)) ? null
                  : (await store.RepliesAsync(e.Id, ct)).ToDictionary(r => r.MemberId, VereinStore.NoteOf);
            // Each person's radio value arrives as "a.{Id}". A missing or unknown value skips that
            // person and leaves their stored reply untouched.
            foreach (var p in mine)
            {
                // A submitted note is cut to 200 characters and has its newlines turned into
                // spaces before it is stored. The viewer's MemberId is passed along as the one who
                // set the reply.
                var answer = ctx.Request.F("a." + p.Id);
                if (answer is "yes" or "no" or "maybe")
                    await store.SetReplyAsync(e.Id, p.MemberId, answer,
                        before is not null ? before.GetValueOrDefault(p.MemberId, "") : V.Clip(ctx.Request.F("n." + p.Id), 200).Replace("\n", " "),
                        who.Person.MemberId, ct);
            }
            // Ajax callers get {"ok":true} instead of a redirect.
            if (ctx.Request.F("ajax") == "1") return PluginResult.Json(new JsonObject { ["ok"] = true });
            // The back value chooses where the member lands after a normal post: "termine" leads
            // to the dates list, "home" to the member start page, and anything else to this event.
            // All three carry ok=zusage.
            var back = ctx.Request.F("back") switch { "termine" => "/mitglied/termine?ok=zusage", "home" => "/mitglied?ok=zusage", _ => "/mitglied/termine/" + e.Id + "?ok=zusage" };
            return PluginResult.Redirect(back);
        }

        var sb = new StringBuilder(Notice(ctx) + "<p><a href=\"/mitglied/termine\">← " + V.H(ctx.T("verein.pub.datesMeetings")) + "</a></p>");
        sb.Append("<section class=\"vm-card\">");
        if (e.Cancelled) sb.Append("<div class=\"vm-err\">").Append(V.H(ctx.T("verein.pub.eventCancelled"))).Append("</div>");
        sb.Append("<dl class=\"vm-facts\"><dt>").Append(V.H(ctx.T("verein.pub.when"))).Append("</dt><dd>").Append(V.H(V.When(ctx, e.Starts, true)));
        // The end is shown only when it is set and differs from the start. When it falls on the
        // event's Day, only the last ", "-separated part of V.When's text is kept, so the date is
        // not repeated.
        if (e.Ends.Length > 0 && e.Ends != e.Starts) sb.Append(" – ").Append(V.H(e.Ends[..Math.Min(10, e.Ends.Length)] == e.Day ? V.When(ctx, e.Ends, true).Split(", ").Last() : V.When(ctx, e.Ends, true)));
        sb.Append("</dd>");
        if (e.Place.Length > 0) sb.Append("<dt>").Append(V.H(ctx.T("verein.pub.where"))).Append("</dt><dd>").Append(V.H(e.Place)).Append("</dd>");
        if (e.Kind.Length > 0) sb.Append("<dt>").Append(V.H(ctx.T("verein.pub.kind"))).Append("</dt><dd>").Append(V.H(e.Kind)).Append("</dd>");
        if (e.Meeting.Length > 0) sb.Append("<dt>").Append(V.H(ctx.T("verein.pub.meetingPoint"))).Append("</dt><dd>").Append(V.H(e.Meeting)).Append("</dd>");
        sb.Append("</dl>");
        if (e.Description.Length > 0) sb.Append("<div class=\"vm-text\">").Append(V.Paragraphs(e.Description)).Append("</div>");
        if (e.Link.StartsWith("https://", StringComparison.Ordinal) || (e.Link.StartsWith('/') && !e.Link.StartsWith("//", StringComparison.Ordinal)))
            sb.Append("<p><a href=\"").Append(V.H(e.Link)).Append("\">").Append(V.H(ctx.T("verein.pub.more"))).Append(" →</a></p>");
        sb.Append("</section>");

        // The participation card appears only for events that ask for replies and are not
        // cancelled.
        if (e.Ask && !e.Cancelled) sb.Append(await ReplyCardAsync(ctx, store, e, mine, people, who.Board, ct));

        if (e.Steps.Count > 0)
        {
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-clock\"></i> ").Append(V.H(ctx.T("verein.pub.schedule"))).Append("</h2><table class=\"vm-table vm-plan\"><tbody>");
            foreach (var (time, label) in e.Steps) sb.Append("<tr><th>").Append(V.H(time)).Append("</th><td>").Append(V.H(label)).Append("</td></tr>");
            sb.Append("</tbody></table></section>");
        }
        if (e.Parking.Length > 0) sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-parking\"></i> ").Append(V.H(ctx.T("verein.pub.parking"))).Append("</h2><div class=\"vm-text\">").Append(V.Paragraphs(e.Parking)).Append("</div></section>");
        if (e.Notes.Length > 0) sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-info-circle\"></i> ").Append(V.H(ctx.T("verein.pub.notes"))).Append("</h2><div class=\"vm-text\">").Append(V.Paragraphs(e.Notes)).Append("</div></section>");
        // When HasPlan is false, a note says the plan will follow.
        if (!e.HasPlan) sb.Append("<p class=\"vm-muted\">").Append(V.H(ctx.T("verein.pub.planFollows"))).Append("</p>");

        // Fotos des Termins
        var photos = (await store.UploadsAsync("photo", ct)).Where(u => u.EventId == e.Id && CanSee(u, who.Person, who.Board)).ToList();
        // The heading counts every photo of this event the viewer may see. Only the first 24 are
        // shown as thumbnails, and a second button links to the full list when there are more.
        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-photo\"></i> ").Append(V.H(ctx.T("verein.pub.photosN", photos.Count))).Append("</h2>");
        if (photos.Count > 0) sb.Append("<div class=\"vm-thumbs\">").Append(string.Concat(photos.Take(24).Select(Thumb))).Append("</div>");
        sb.Append("<p class=\"vm-actions\"><a class=\"vm-btn\" href=\"").Append(Base).Append("/hochladen?termin=").Append(e.Id).Append("\"><i class=\"ti ti-photo-up\"></i> ").Append(V.H(ctx.T("verein.pub.uploadPhotos"))).Append("</a>");
        if (photos.Count > 24) sb.Append("<a class=\"vm-btn ghost\" href=\"").Append(Base).Append("/dateien?termin=").Append(e.Id).Append("\">").Append(V.H(ctx.T("verein.pub.allNPhotos", photos.Count))).Append("</a>");
        sb.Append("</p></section>");

        return await ShellAsync(ctx, who, "dates", e.Title, sb.ToString(), ct);
    }

    /// <summary>Status-Badge einer Sitzung: abgesagt, stattgefunden oder sonst ihre Art ("" ohne Art).</summary>
    private static string Badge(IPluginContext ctx, string status, string kind) => status switch
    {
        "cancelled" => "<span class=\"vm-badge err\">" + V.H(ctx.T("verein.pub.cancelled")) + "</span>",
        "held" => "<span class=\"vm-badge\">" + V.H(ctx.T("verein.admin.mstatus.held")) + "</span>",
        _ => kind.Length > 0 ? "<span class=\"vm-badge\">" + V.H(VereinAdmin.MeetingKindLabel(ctx, kind)) + "</span>" : "",
    };

    /// <summary>Die eigene Rückmeldung zur Sitzung, ohne Antwort „noch keine Rückmeldung“; schon maskiert.</summary>
    private static string RsvpWord(IPluginContext ctx, string? answer) =>
        V.H(answer is null ? ctx.T("verein.pub.noReplyYet") : AnswerLabel(ctx, answer));

    /// <summary>Antwortwort eines Mitglieds zum Termin.</summary>
    internal static string ReplyLabel(IPluginContext ctx, string a) => ctx.T(a switch { "yes" => "verein.pub.reply.yes", "no" => "verein.pub.reply.no", _ => "verein.pub.reply.maybe" });

    /// <summary>
    /// Builds the participation card in one of three modes. It shows a hint when the viewer answers
    /// for nobody, read-only answers once the window has closed, or a radio form while it is open.
    /// Board members also get the counts and name lists.
    /// </summary>
    private static async Task<string> ReplyCardAsync(IPluginContext ctx, VereinStore store, Event e, List<Person> mine, IReadOnlyList<Person> people, bool board, CancellationToken ct)
    {
        // Replies are keyed by MemberId, which the form and the board lists look up per person.
        var replies = (await store.RepliesAsync(e.Id, ct)).ToDictionary(r => r.MemberId);
        var open = e.ReplyOpen(V.Today);
        var sb = new StringBuilder("<section class=\"vm-card vm-reply\"><h2><i class=\"ti ti-hand-stop\"></i> " + V.H(ctx.T("verein.pub.participation")) + "</h2>");
        if (e.AskRequired) sb.Append("<p><span class=\"vm-badge warn\">").Append(V.H(ctx.T("verein.pub.replyRequired"))).Append("</span></p>");
        if (e.AskDue.Length > 0) sb.Append("<p class=\"vm-muted\">").Append(V.H(ctx.T("verein.pub.replyBy", V.Date(ctx, e.AskDue)))).Append("</p>");
        if (mine.Count == 0) sb.Append("<p class=\"vm-muted\">").Append(V.H(ctx.T("verein.pub.noReplyNeeded"))).Append("</p>");
        else if (!open)
        {
            // Nach Ende der Frist: nur noch die getroffenen Zusagen/Absagen zum Nachlesen.
            foreach (var p in mine) sb.Append("<p>").Append(V.H(p.Name)).Append(": <strong>").Append(V.H(replies.TryGetValue(p.MemberId, out var got) ? ReplyLabel(ctx, got.Answer) : ctx.T("verein.pub.noReply"))).Append("</strong></p>");
        }
        else
        {
            sb.Append("<form method=\"post\" class=\"vm-form\">").Append(ctx.Antiforgery)
              .Append("<input type=\"hidden\" name=\"action\" value=\"reply\">");
            foreach (var p in mine)
            {
                // got stays null when a person has not answered yet, so no radio is checked and
                // the note field is empty.
                replies.TryGetValue(p.MemberId, out var got);
                // Children are labelled by name, and the viewer's own row uses the localized word
                // for "you".
                var name = p.Child ? p.Name : ctx.T("verein.pub.you");
                sb.Append("<div class=\"vm-reply-row\" role=\"radiogroup\" aria-label=\"").Append(V.H(name)).Append("\"><strong class=\"vm-reply-name\">").Append(V.H(name)).Append("</strong><div class=\"vm-choice\">");
                // Reihenfolge: ja / vielleicht / nein.
                foreach (var (value, label) in new[] { ("yes", ctx.T("verein.pub.in")), ("maybe", ctx.T("verein.pub.maybeCap")), ("no", ctx.T("verein.pub.out")) })
                    sb.Append("<label><input type=\"radio\" name=\"a.").Append(p.Id).Append("\" value=\"").Append(value).Append('"').Append(got?.Answer == value ? " checked" : "").Append("><span>").Append(V.H(label)).Append("</span></label>");
                // The "n.{Id}" note inputs make EventAsync take the notes from this form rather
                // than keeping the stored ones.
                sb.Append("</div><input class=\"vm-note\" name=\"n.").Append(p.Id).Append("\" maxlength=\"200\" placeholder=\"").Append(V.H(ctx.T("verein.pub.notePlaceholder"))).Append("\" aria-label=\"").Append(V.H(ctx.T("verein.pub.noteFor", name))).Append("\" value=\"").Append(V.H(got is null ? "" : VereinStore.NoteOf(got))).Append("\"></div>");
            }
            sb.Append("<button class=\"vm-btn\" type=\"submit\">").Append(V.H(ctx.T("verein.pub.saveReply"))).Append("</button></form>");
        }
        if (board)
        {
            // Asked holds everyone the event asks, not only the viewer's household, and it is the
            // base for the open count and the groups.
            var asked = VereinStore.Asked(people, e, VereinSettings.BoardList(ctx)).ToList();
            // The yes, maybe and no counts run over all stored replies. The open count is the
            // number of asked people without a reply.
            sb.Append("<h3>").Append(V.H(ctx.T("verein.pub.repliesBoard"))).Append("</h3><p class=\"vm-muted\">").Append(V.H(ctx.T("verein.pub.replyCounts", replies.Values.Count(r => r.Answer == "yes"), replies.Values.Count(r => r.Answer == "maybe"), replies.Values.Count(r => r.Answer == "no"), asked.Count(p => !replies.ContainsKey(p.MemberId))))).Append("</p>");
            // The groups are yes, maybe, no and still open, where an empty answer string selects
            // people without a reply. Only the yes group starts expanded.
            foreach (var (answer, label, expanded) in new[] { ("yes", ctx.T("verein.pub.in"), true), ("maybe", ctx.T("verein.pub.maybeCap"), false), ("no", ctx.T("verein.pub.out"), false), ("", ctx.T("verein.pub.stillOpen"), false) })
            {
                // Members in each group are sorted by last name and then first name.
                var group = asked.Where(p => answer.Length == 0 ? !replies.ContainsKey(p.MemberId) : replies.TryGetValue(p.MemberId, out var got) && got.Answer == answer).OrderBy(p => p.Last).ThenBy(p => p.First).ToList();
                if (group.Count == 0) continue;
                sb.Append("<details class=\"vm-group\"").Append(expanded ? " open" : "").Append("><summary>").Append(V.H(label)).Append(" <span class=\"vm-badge\">").Append(group.Count).Append("</span></summary><ul class=\"vm-names\">");
                foreach (var p in group)
                {
                    replies.TryGetValue(p.MemberId, out var got);
                    sb.Append("<li>").Append(V.H(p.Name));
                    // A reply's note is appended after the name only when it is not empty.
                    if (got is not null && VereinStore.NoteOf(got) is { Length: > 0 } note) sb.Append(" <small>– ").Append(V.H(note)).Append("</small>");
                    sb.Append("</li>");
                }
                sb.Append("</ul></details>");
            }
        }
        return sb.Append("</section>").ToString();
    }

    /// <summary>Sitzung/Hauptversammlung: Tagesordnung, eigene Zusage, Link zur PDF-Einladung.</summary>
    private static async Task<PluginResult> MeetingAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Shows one meeting, and on POST stores the viewer's RSVP.
        var (who, deny) = await GateAsync(ctx, ct);
        if (deny is not null) return deny;
        var store = new VereinStore(ctx.Data);
        var m = await store.MeetingAsync(Id(ctx), ct);
        // A non-board viewer outside the meeting's audience gets the same 404 as for an unknown
        // id.
        if (m is null || (!who.Board && !VereinStore.InAudience(who.Person, m.Audience, VereinSettings.BoardList(ctx)))) return PluginResult.NotFound();
        // RSVPs are accepted only while the meeting is "planned" and dated today or later.
        var rsvpOpen = m.Status == "planned" && string.CompareOrdinal(m.Starts.Length >= 10 ? m.Starts[..10] : m.Starts, V.Today) >= 0;
        // A POST that does not meet these conditions falls through and simply renders the page.
        if (ctx.Request.IsPost && rsvpOpen && ctx.Request.Action is "yes" or "no" or "maybe")
        {
            // The button's action value is stored as the answer, and the redirect shows the page
            // again with ok=zusage.
            await store.SetRsvpAsync(m.Id, who.Person.MemberId, ctx.Request.Action, ct);
            return PluginResult.Redirect("/mitglied/sitzungen/" + m.Id + "?ok=zusage");
        }
        var rsvps = await store.RsvpsAsync(m.Id, ct);
        // Mine is null when the viewer has not answered, so no button is marked as pressed.
        var mine = rsvps.FirstOrDefault(r => r.MemberId == who.Person.MemberId);

        var sb = new StringBuilder(Notice(ctx));
        sb.Append("<p><a href=\"").Append(Base).Append("/termine\">← ").Append(V.H(ctx.T("verein.pub.datesMeetings"))).Append("</a></p>");
        sb.Append("<section class=\"vm-card\"><dl class=\"vm-facts\"><dt>").Append(V.H(ctx.T("verein.pub.when"))).Append("</dt><dd>").Append(V.H(V.When(ctx, m.Starts, true))).Append("</dd>");
        if (m.Place.Length > 0) sb.Append("<dt>").Append(V.H(ctx.T("verein.pub.where"))).Append("</dt><dd>").Append(V.H(m.Place)).Append("</dd>");
        if (m.Kind.Length > 0) sb.Append("<dt>").Append(V.H(ctx.T("verein.pub.kind"))).Append("</dt><dd>").Append(V.H(VereinAdmin.MeetingKindLabel(ctx, m.Kind))).Append("</dd>");
        sb.Append("</dl>");
        if (m.Status == "cancelled") sb.Append("<div class=\"vm-err\">").Append(V.H(ctx.T("verein.pub.meetingCancelled"))).Append("</div>");
        if (m.Agenda.Length > 0) sb.Append("<h2>").Append(V.H(ctx.T("verein.pub.agenda"))).Append("</h2><div class=\"vm-text\">").Append(V.Paragraphs(m.Agenda)).Append("</div>");
        // Each button submits its own answer as the action value. The chosen one gets the "on"
        // class and aria-pressed="true".
        if (rsvpOpen)
        {
            sb.Append("<form method=\"post\" class=\"vm-rsvp\">").Append(ctx.Antiforgery).Append("<span>").Append(V.H(ctx.T("verein.pub.comingQ"))).Append("</span><span class=\"vm-seg\">");
            foreach (var (value, label) in new[] { ("yes", ctx.T("verein.pub.imComing")), ("maybe", ctx.T("verein.pub.maybeCap")), ("no", ctx.T("verein.pub.cantCome")) })
                sb.Append("<button class=\"vm-pick").Append(mine?.Answer == value ? " on" : "").Append(value == "yes" ? " yes" : value == "no" ? " no" : "")
                  .Append("\" type=\"submit\" name=\"action\" value=\"").Append(value).Append("\" aria-pressed=\"").Append(mine?.Answer == value ? "true" : "false").Append("\">")
                  .Append(V.H(label)).Append("</button>");
            sb.Append("</span></form>");
        }
        // The invitation PDF link is always shown, whatever the status.
        sb.Append("<p><a class=\"vm-btn ghost small\" href=\"").Append(Base).Append("/sitzungen/").Append(m.Id).Append("/pdf\" target=\"_blank\" rel=\"noopener\"><i class=\"ti ti-printer\"></i> ").Append(V.H(ctx.T("verein.pub.invitationPdf"))).Append("</a></p>");
        sb.Append("</section>");
        // Minutes appear only once their status is "final" and they have text. Their PDF link adds
        // teil=protokoll to the same path.
        if (m.MinutesStatus == "final" && m.Minutes.Length > 0)
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-notes\"></i> ").Append(V.H(ctx.T("verein.pub.minutes"))).Append("</h2><div class=\"vm-text\">").Append(V.Paragraphs(m.Minutes)).Append("</div><p><a class=\"vm-btn ghost small\" href=\"").Append(Base).Append("/sitzungen/").Append(m.Id).Append("/pdf?teil=protokoll\" target=\"_blank\" rel=\"noopener\"><i class=\"ti ti-printer\"></i> ").Append(V.H(ctx.T("verein.pub.minutesPdf"))).Append("</a></p></section>");
        if (who.Board)
        {
            // Keying people by MemberId before taking Values leaves one Person per id, and a
            // duplicate id would throw. The list is then narrowed to the meeting's audience.
            var people = VereinStore.Audience((await store.PeopleAsync(ct)).ToDictionary(p => p.MemberId).Values, m.Audience, VereinSettings.BoardList(ctx)).ToList();
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-clipboard-list\"></i> ").Append(V.H(ctx.T("verein.pub.repliesBoard"))).Append("</h2><table class=\"vm-table\"><thead><tr><th>").Append(V.H(ctx.T("verein.pub.col.name"))).Append("</th><th>").Append(V.H(ctx.T("verein.pub.col.answer"))).Append("</th></tr></thead><tbody>");
            foreach (var p in people)
            {
                var r = rsvps.FirstOrDefault(x => x.MemberId == p.MemberId);
                // People without an RSVP get a dash, and a "maybe" answer reuses the event reply
                // label.
                sb.Append("<tr><td>").Append(V.H(p.Name)).Append("</td><td>").Append(r is null ? "<span class=\"vm-muted\">–</span>" : V.H(ctx.T(r.Answer == "yes" ? "verein.pub.comes" : r.Answer == "no" ? "verein.pub.notComing" : "verein.pub.reply.maybe"))).Append("</td></tr>");
            }
            sb.Append("</tbody></table></section>");
        }
        return await ShellAsync(ctx, who, "dates", m.Title, sb.ToString(), ct);
    }

    /// <summary>Vorschaubild für die Galerien.</summary>
    internal static string ThumbHtml(Upload u) => Thumb(u);
    /// <summary>
    /// Files with an image extension, checked in lower case, become a lazy-loaded image linking to
    /// the file in a new tab. Other files get a file icon and fall back to the file name when the
    /// title is empty.
    /// </summary>
    private static string Thumb(Upload u) => V.IsImage(Path.GetExtension(u.File).ToLowerInvariant())
        ? "<a class=\"vm-thumb\" href=\"" + Base + "/dateien/" + u.Id + "\" target=\"_blank\" rel=\"noopener\"><img src=\"" + Base + "/dateien/" + u.Id + "\" alt=\"" + V.H(u.Title) + "\" loading=\"lazy\"><span>" + V.H(u.Title) + "</span></a>"
        : "<a class=\"vm-thumb file\" href=\"" + Base + "/dateien/" + u.Id + "\"><i class=\"ti ti-file\"></i><span>" + V.H(u.Title.Length > 0 ? u.Title : u.FileName) + "</span></a>";

    /// <summary>
    /// An upload is visible when it is marked for everyone, belongs to the viewer, or the viewer is
    /// on the board.
    /// </summary>
    internal static bool CanSee(Upload u, Person p, bool board) => u.ForEveryone || u.MemberId == p.MemberId || board;

    /// <summary>
    /// Returns the id of the first non-draft event whose Day to LastDay range includes the date in
    /// the first ten characters of day, with both ends inclusive. An event running over three days
    /// matches any of them. It returns 0 when none matches or day is shorter than ten characters,
    /// and the sequence's order decides between overlapping events.
    /// </summary>
    internal static long EventForDay(IEnumerable<Event> events, string day)
        => day.Length >= 10 ? events.FirstOrDefault(e => !e.Draft && string.CompareOrdinal(e.Day, day[..10]) <= 0 && string.CompareOrdinal(e.LastDay, day[..10]) >= 0)?.Id ?? 0L : 0L;
}
