/*
 * Renders the members-only area as HTML strings: the sign-in page when nobody is signed in, the
 * overview, the document list and the photo upload page, plus sign-out and status notices. Each
 * page handler first awaits GateAsync and returns its Result unchanged when one is set; otherwise
 * it uses the gate's Who. The handler then loads data through a VereinStore over ctx.Data, builds
 * the body in a StringBuilder and passes it to ShellAsync. ShellAsync builds the header and main
 * area through AreaValues and renders the theme's "area" template. The sign-in page follows the
 * same pattern with SignInValues and the "signin" template, and both fall back to the page_html
 * value when the theme renders nothing.
 */
using System.Text;
using System.Text.Json;
using NorreRo.Plugin.Verein;
using NorreRo.Plugins;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// Der Teil nach der Anmeldung: Übersicht, offene Dokumente, Sitzungen, Termine, Fotos.
/// </summary>
public static partial class VereinPublic
{
    /// <summary>Abmelden. Mit Antiforgery-Token über die Abmeldung von NorreRo, sonst über den eigenen Weg
    /// <c>/mitglied/abmelden</c>.</summary>
    private static string LogoutForm(IPluginContext ctx) =>
        ctx.Antiforgery.Length > 0
            ? "<form method=\"post\" action=\"/anmelden?handler=Logout\" class=\"vm-logout\">" + ctx.Antiforgery +
              "<input type=\"hidden\" name=\"returnUrl\" value=\"" + Base + "\"><button class=\"vm-btn ghost small\" type=\"submit\">" +
              V.H(ctx.T("verein.pub.signOut")) + "</button></form>"
            : "<p class=\"vm-logout\"><a class=\"vm-btn ghost small\" href=\"" + Base + "/abmelden\">" +
              V.H(ctx.T("verein.pub.signOut")) + "</a></p>";

    /// <summary>
    /// Wraps a finished body in the area's header for the signed-in person. The short name shown
    /// beside the avatar is First, or Name when First is empty. The avatar gets the person's photo
    /// path under Base, the initials and size 36.
    /// </summary>
    private static async Task<PluginResult> ShellAsync(IPluginContext ctx, Who who, string active, string title, string body, CancellationToken ct)
    {
        var p = who.Person;
        var initials = Initials(p);
        var values = AreaValues(ctx, title, active, p.Name, p.First.Length > 0 ? p.First : p.Name, initials,
            who.Board, VereinPhoto.Avatar(p, Base + "/foto/" + p.Id, initials, 36), body);
        // Mit dem Bereich, den das Theme liefert; gibt es den nicht, bleibt die eigenstehende Seite.
        var html = await VereinPages.RenderAsync(ctx, "area", values, ct) ?? values["page_html"];
        return PluginResult.Page(html, title);
    }

    /// <summary>
    /// Die Werte für den Bereich, den das Theme liefert: Kopfzeile und Hauptbereich einzeln und zusammen als ganze Seite.
    /// </summary>
    internal static Dictionary<string, string> AreaValues(IPluginContext ctx, string title, string active,
        string name, string first, string initials, bool board, string avatar, string body)
    {
        // On the overview itself (active "home") the area label is plain text. On every other page
        // it links back to Base.
        var home = active == "home" ? V.H(ctx.T("verein.pub.area")) : "<a href=\"" + Base + "\">" + V.H(ctx.T("verein.pub.area")) + "</a>";
        // The profile link shown at the right of the header, holding the avatar and the short
        // name.
        var me = "<a class=\"vm-me\" href=\"" + Base + "/profil\" title=\"" + V.H(ctx.T("verein.pub.myProfile")) + "\">" +
                 avatar + "<span>" + V.H(first) + "</span></a>";
        // The kicker line combines the home label or link with the club name. The page title
        // follows as the only h1.
        var head = "<header class=\"vm-head\"><div><p class=\"vm-kicker\">" + home +
                   "<span class=\"vm-club\"> · " + V.H(VereinSettings.Club(ctx)) + "</span></p><h1>" + V.H(title) + "</h1></div>" + me + "</header>";
        // Formulare im Hauptbereich mit data-confirm fragen vor dem Absenden in einem Dialog nach; die bestätigte
        // Absendung läuft von allein. Das Skript hängt sich nur einmal ein.
        var content = "<div class=\"vm-main\" data-vm-yes=\"" + V.H(ctx.T("verein.pub.confirmYes")) +
                      "\" data-vm-no=\"" + V.H(ctx.T("verein.pub.confirmNo")) + "\">" + body + "</div><script>(function(){if(window.__vmAsk)return;window.__vmAsk=1;\r\n" +
                      "document.addEventListener('submit',function(e){var f=e.target,b=e.submitter;if(!f.closest||!f.closest('.vm-main')||f.dataset.vmAsked)return;\r\n" +
                      "var q=(b&&b.getAttribute('data-confirm'))||f.getAttribute('data-confirm');if(!q||typeof HTMLDialogElement!=='function')return;e.preventDefault();\r\n" +
                      "var m=f.closest('.vm-main'),d=document.createElement('dialog');d.className='vm-dialog';\r\n" +
                      "d.innerHTML='<p></p><div class=\"vm-actions\"><button type=\"button\" class=\"vm-btn ghost\"></button><button type=\"button\" class=\"vm-btn\"></button></div>';\r\n" +
                      "d.querySelector('p').textContent=q;var k=d.querySelectorAll('button');k[0].textContent=m.getAttribute('data-vm-no')||'Abbrechen';k[1].textContent=m.getAttribute('data-vm-yes')||'Ja';\r\n" +
                      "k[0].onclick=function(){d.close();};d.addEventListener('close',function(){d.remove();});\r\n" +
                      "k[1].onclick=function(){d.close();f.dataset.vmAsked='1';if(b&&f.requestSubmit)f.requestSubmit(b);else{if(b&&b.name){var h=document.createElement('input');h.type='hidden';h.name=b.name;h.value=b.value;f.appendChild(h);}f.submit();}};\r\n" +
                      "m.appendChild(d);d.showModal();k[1].focus();});})();</script>";
        // Template values. board is "1" or empty so a template can test it as a flag. page_html is
        // the complete standalone page wrapped by Frame, while the other *_html entries are the
        // pieces for themes that lay out their own page.
        return new Dictionary<string, string>
        {
            ["title"] = title,
            ["page"] = active,
            ["club"] = VereinSettings.Club(ctx),
            ["name"] = name,
            ["first_name"] = first,
            ["initials"] = initials,
            ["board"] = board ? "1" : "",
            ["page_html"] = Frame(head + content),
            ["head_html"] = head,
            ["content_html"] = content,
            ["me_html"] = me,
        };
    }

    /// <summary>
    /// Signs out only when a member is present. Either way it redirects to "/" with the signed-out
    /// message, so a repeated request ends the same way.
    /// </summary>
    private static async Task<PluginResult> SignOutAsync(IPluginContext ctx, CancellationToken ct)
    {
        if (ctx.Member is not null) await ctx.Members.SignOutAsync(ct);
        return PluginResult.Redirect("/", ctx.T("verein.pub.signedOut"));
    }

    private static async Task<PluginResult> UploadPageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var gate = await GateAsync(ctx, ct);
        var who = gate.Who!;
        // Who is read before this check, but it is used only after the gate has produced no
        // result.
        if (gate.Result is not null) return gate.Result!;
        var store = new VereinStore(ctx.Data);
        // Every non-draft event, past or future.
        var published = (await store.EventsAsync(ct)).Where(e => !e.Draft).ToList();
        // The event comes from the "termin" query value. A missing, non-numeric or unknown id
        // leaves chosen null, and any non-draft event can be chosen, even one outside the list of
        // choices below.
        Event? chosen = long.TryParse(ctx.Request.Q("termin"), out var id) ? published.FirstOrDefault(e => e.Id == id) : null;
        // Veranstaltungen der letzten 120 Tage bis heute, die neuesten zuerst.
        var choices = published.Where(e => string.CompareOrdinal(e.Day, V.Local(DateTime.UtcNow).AddDays(-120).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) >= 0 &&
                                        string.CompareOrdinal(e.Day, V.Today) <= 0)
            .OrderByDescending(e => e.Starts).ToList();
        // Only with a chosen event are the already uploaded photos loaded: those of kind "photo"
        // for that event that CanSee allows this person and board flag to see. Without one the
        // list stays empty.
        var own = chosen is null
            ? new List<Upload>()
            : (await store.UploadsAsync("photo", ct)).Where(u => u.EventId == chosen.Id && CanSee(u, who.Person, who.Board)).ToList();
        // The back link leads to the chosen event's page, or to the files list when no event is
        // chosen.
        var back = chosen is null ? Base + "/dateien" : Base + "/termine/" + chosen.Id;
        return await ShellAsync(ctx, who, "files",
            ctx.T("verein.pub.uploadPhotos"), VereinUpload.Page(ctx, chosen, choices, own, who.Board, back), ct);
    }

    /// <summary>Der Hinweis oben auf der Übersicht, Fotos zu vergangenen Veranstaltungen hochzuladen; ohne Termine,
    /// zu denen man abgesagt hat. Leer, wenn es keine gibt.</summary>
    private static async Task<string> UploadHintAsync(IPluginContext ctx, VereinStore store, Person me, CancellationToken ct)
    {
        // Keyed by event, so each event may have at most one reply from this member; ToDictionary
        // throws on a second one.
        var replies = (await store.RepliesOfMemberAsync(me.MemberId, ct)).ToDictionary(r => r.EventId, r => r.Answer);
        // Events this member answered with "no" are kept out of the hint.
        var declined = replies.Where(r => r.Value == "no").Select(r => r.Key).ToHashSet();
        var events = VereinUpload.Recent(await store.EventsAsync(ct), declined);
        // Returns early so the uploads are loaded only when some recent event is left.
        if (events.Count == 0) return "";
        // Passes all uploads (no kind filter) and the full reply map so the hint can take this
        // member's answers into account.
        return VereinUpload.Hint(ctx, me, events, await store.UploadsAsync(null, ct), replies);
    }

    /// <summary>Die Bestätigung nach einer Aktion, je nach <c>ok</c> in der Adresse.</summary>
    private static string Notice(IPluginContext ctx) =>
        ctx.Request.Q("ok") switch
        {
            "antwort" => Ok(ctx.T("verein.pub.ok.answer")),
            "upload" => Ok(ctx.T("verein.pub.ok.upload")),
            "upload-pruefung" => Ok(ctx.T("verein.pub.ok.uploadReview")),
            "freigegeben" => Ok(ctx.T("verein.pub.ok.approved")),
            "geloescht" => Ok(ctx.T("verein.pub.ok.deleted")),
            "profil" => Ok(ctx.T("verein.pub.ok.profile")),
            "passwort" => Ok(ctx.T("verein.pub.ok.password")),
            "kalender" => Ok(ctx.T("verein.pub.ok.calendar")),
            "foto" => Ok(ctx.T("verein.pub.ok.photo")),
            "zusage" => Ok(ctx.T("verein.pub.ok.reply")),
            _ => "",
        };

    /// <summary>
    /// Success notices use role "status", while Err uses role "alert" for failures.
    /// </summary>
    private static string Ok(string text) => "<div class=\"vm-ok\" role=\"status\">" + V.H(text) + "</div>";

    private static string Err(string text) => "<div class=\"vm-err\" role=\"alert\">" + V.H(text) + "</div>";

    /// <summary>
    /// The route value "id" as a number, or 0 when it is missing or does not parse, so callers get
    /// 0 instead of an exception.
    /// </summary>
    private static long Id(IPluginContext ctx) => long.TryParse(ctx.Request.R("id"), out var id) ? id : 0;

    /// <summary>Die Werte für die Anmeldeseite, die das Theme liefert, samt der eigenstehenden Seite.</summary>
    internal static Dictionary<string, string> SignInValues(IPluginContext ctx, bool failed)
    {
        // The intro comes from the "loginIntro" setting, with a built-in default and a translation
        // key. Because it can be null or blank, the form and the values below both allow for that.
        var intro = VereinSettings.Shown(ctx, "loginIntro",
            "Hier geht es zum internen Bereich unseres Vereins. Die Zugangsdaten bekommst du vom Vorstand.", "verein.set.loginIntroDefault");
        // The form posts to /anmelden with the antiforgery markup and returnUrl set to Base, so a
        // successful sign-in leads back into this area. The error notice appears only when failed
        // is true.
        var form = "<div class=\"vm-card vm-login\"><p class=\"vm-kicker\">" + V.H(VereinSettings.Club(ctx)) + "</p>" +
                   "<h1>" + V.H(ctx.T("verein.pub.area")) + "</h1>" +
                   (string.IsNullOrWhiteSpace(intro) ? "" : V.Paragraphs(intro)) +
                   (failed ? Err(ctx.T("verein.pub.loginFailed")) : "") +
                   "<form method=\"post\" action=\"/anmelden\" class=\"vm-form\">" + ctx.Antiforgery +
                   "<input type=\"hidden\" name=\"returnUrl\" value=\"" + Base + "\">" +
                   "<label class=\"vm-field\"><span>" + V.H(ctx.T("verein.pub.email")) + "</span><input name=\"username\" type=\"email\" autocomplete=\"username\" required></label>" +
                   "<label class=\"vm-field\"><span>" + V.H(ctx.T("verein.pub.password")) + "</span><input name=\"password\" type=\"password\" autocomplete=\"current-password\" required></label>" +
                   "<label class=\"vm-check\"><input type=\"checkbox\" name=\"remember\" value=\"true\"> <span>" + V.H(ctx.T("verein.pub.remember")) + "</span></label>" +
                   "<button class=\"vm-btn\" type=\"submit\">" + V.H(ctx.T("verein.pub.signIn")) + "</button></form>" +
                   "<p class=\"vm-muted\"><a href=\"/anmelden/vergessen\">" + V.H(ctx.T("verein.pub.forgot")) + "</a></p></div>";
        // failed is "1" or empty, like board in AreaValues.
        return new Dictionary<string, string>
        {
            ["title"] = ctx.T("verein.pub.area"), ["club"] = VereinSettings.Club(ctx), ["intro"] = intro ?? "",
            ["failed"] = failed ? "1" : "", ["page_html"] = Frame(form), ["form_html"] = form,
        };
    }

    private static async Task<PluginResult> HomeAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Ohne Anmeldung die Anmeldeseite.
        if (ctx.Member is null)
        {
            // A failed attempt is marked by fehler=1 in the query; any other value shows the plain
            // form.
            var values = SignInValues(ctx, ctx.Request.Q("fehler") == "1");
            return PluginResult.Page(await VereinPages.RenderAsync(ctx, "signin", values, ct) ?? values["page_html"],
                ctx.T("verein.pub.area"));
        }
        var gate = await GateAsync(ctx, ct);
        var who = gate.Who!;
        if (gate.Result is not null) return gate.Result!;
        var store = new VereinStore(ctx.Data);
        var p = who.Person;
        var open = await OpenDocsAsync(ctx, store, p, ct);
        var openReplies = await OpenRepliesAsync(ctx, store, p, ct);
        // Only events that require an answer become tasks.
        var requiredReplies = openReplies.Where(e => e.AskRequired).ToList();
        var myMeetings = await MeetingsForAsync(ctx, store, who, ct);
        // From a Starts value with a time, only the first ten characters are compared with today,
        // so a planned meeting later today still counts. Shorter values are compared whole. The
        // result is the earliest three.
        var meetings = myMeetings.Where(m => m.Status == "planned" && String.CompareOrdinal(m.Starts.Length >= 10 ? m.Starts.Substring(0, 10) : m.Starts, V.Today) >= 0)
            .OrderBy(m => m.Starts).Take(3).ToList();
        var events = await store.UpcomingAsync(V.Today, false, 4, ct);
        // Keyed by meeting, so each meeting may have at most one RSVP from this member.
        var rsvps = (await store.RsvpsOfMemberAsync(p.MemberId, ct)).ToDictionary(r => r.MeetingId, r => r.Answer);
        // The first six uploads meant for everyone, in the order the store returns them.
        var recent = (await store.UploadsAsync(null, ct)).Where(u => u.ForEveryone).Take(6).ToList();

        // The status notice comes first, then the upload hint, then the tiles.
        var sb = new StringBuilder(Notice(ctx));
        sb.Append(await UploadHintAsync(ctx, store, p, ct));
        // The documents tile is highlighted and shows the count while documents are open. The
        // dates tile shows the date of the first upcoming event, or no subtitle when there is
        // none.
        sb.Append("<nav class=\"vm-tiles\" aria-label=\"" + V.H(ctx.T("verein.pub.area")) + "\">")
          .Append(Tile(Base + "/dokumente", "file-check", ctx.T("verein.pub.docs"),
              open.Count > 0 ? ctx.T("verein.pub.nOpen", open.Count) : ctx.T("verein.pub.allDone"), open.Count > 0))
          .Append(Tile(Base + "/termine", "calendar", ctx.T("verein.pub.dates"), events.Count > 0 ? ctx.T("verein.pub.nextDate", V.Date(ctx, events[0].Starts)) : null, false))
          .Append(Tile(Base + "/hochladen", "photo-up", ctx.T("verein.pub.uploadPhotos"), null, false))
          .Append(Tile(Base + "/dateien", "photo", ctx.T("verein.pub.files"), null, false))
          .Append(Tile(Base + "/mitglieder", "users", ctx.T("verein.pub.members"), null, false))
          .Append(Tile(Base + "/profil", "user", ctx.T("verein.pub.myProfile"), null, false));
        // The board tile is added only for board members.
        if (who.Board) sb.Append(Tile(Base + "/vorstand", "clipboard-list", ctx.T("verein.pub.board"), null, false));
        sb.Append("</nav>");

        // zwei Spalten: Aufgaben und Sitzungen
        sb.Append("<div class=\"vm-grid2\">");
        // The section gets "is-empty" when there are neither open documents nor required replies.
        // Replies are listed before documents.
        sb.Append("<section class=\"vm-card vm-todo" + (open.Count == 0 && requiredReplies.Count == 0 ? " is-empty" : "") + "\"><h2><i class=\"ti ti-file-check\"></i> " + V.H(ctx.T("verein.pub.todo")) + "</h2>");
        if (open.Count == 0 && requiredReplies.Count == 0)
            sb.Append("<p class=\"vm-muted\">" + V.H(ctx.T("verein.pub.allDoneThanks")) + "</p>");
        else
        {
            sb.Append("<ul class=\"vm-list\">");
            // Each required reply links to its event and adds the answer deadline when AskDue is
            // set.
            foreach (var e in requiredReplies)
                sb.Append("<li><a href=\"" + Base + "/termine/" + e.Id + "\"><strong>" + V.H(e.Title) + "</strong>" +
                             "<span>" + V.H(ctx.T("verein.pub.replyRequired")) + " · " + V.H(V.When(ctx, e.Starts, true)) +
                             (e.AskDue.Length > 0 ? " · " + V.H(ctx.T("verein.pub.pleaseBy", V.Date(ctx, e.AskDue))) : "") + "</span></a></li>");
            foreach (var d in open)
                sb.Append("<li><a href=\"" + Base + "/dokumente/" + d.Id + "\"><strong>" + V.H(d.Title) + "</strong>" +
                             "<span>" + V.H(TaskLabel(ctx, d)) + "</span></a></li>");
            sb.Append("</ul>");
        }
        sb.Append("</section>");
        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-users-group\"></i> " + V.H(ctx.T("verein.pub.nextMeetings")) + "</h2>");
        if (meetings.Count == 0) sb.Append("<p class=\"vm-muted\">" + V.H(ctx.T("verein.pub.noMeeting")) + "</p>");
        else
        {
            sb.Append("<ul class=\"vm-list\">");
            foreach (var m in meetings)
            {
                // Each meeting shows place when known and the member's own RSVP, or the
                // no-reply-yet label.
                sb.Append("<li><a href=\"" + Base + "/sitzungen/" + m.Id + "\"><strong>" + V.H(m.Title) + "</strong>" +
                             "<span>" + V.H(V.When(ctx, m.Starts, true)) + (m.Place.Length > 0 ? " · " + V.H(m.Place) : "") +
                             " · " + V.H(rsvps.TryGetValue(m.Id, out var a) ? AnswerLabel(ctx, a) : ctx.T("verein.pub.noReplyYet")) + "</span></a></li>");
            }
            sb.Append("</ul>");
        }
        sb.Append("</section></div>");

        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-calendar-event\"></i> " + V.H(ctx.T("verein.pub.upcoming")) + "</h2>");
        // The agenda receives the same events list that fed the dates tile.
        sb.Append(await AgendaAsync(ctx, store, p, events, "home", ct))
          .Append("<p class=\"vm-agenda-more\"><a href=\"" + Base + "/termine\">" + V.H(ctx.T("verein.pub.allDates")) + " →</a></p></section>");

        // The photo section appears only when there is at least one upload meant for everyone.
        if (recent.Count > 0)
        {
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-photo\"></i> " + V.H(ctx.T("verein.pub.newUploads")) + "</h2><div class=\"vm-thumbs\">");
            foreach (var u in recent) sb.Append(Thumb(u));
            sb.Append("</div><p><a href=\"" + Base + "/dateien\">" + V.H(ctx.T("verein.pub.allFiles")) + " →</a></p></section>");
        }

        // The page title greets by first name, or by Name when First is empty.
        return await ShellAsync(ctx, who, "home", ctx.T("verein.pub.hello", p.First.Length > 0 ? p.First : p.Name), sb.ToString(), ct);
    }

    /// <summary>Die Dokumente, die an den Angemeldeten gehen und noch nicht beantwortet sind.</summary>
    private static async Task<List<Doc>> OpenDocsAsync(IPluginContext ctx, VereinStore store, Person p, CancellationToken ct)
    {
        // Any answer, accepted or declined, counts, so a declined document is no longer open.
        var answered = (await store.AnswersOfMemberAsync(p.MemberId, ct)).Select(a => a.DocId).ToHashSet();
        var board = VereinSettings.BoardList(ctx);
        // Only documents whose audience includes this person, checked against the board list, are
        // kept.
        return (await store.DocsAsync(false, ct)).Where(d => VereinStore.InAudience(p, d.Audience, board) && !answered.Contains(d.Id)).ToList();
    }

    /// <summary>
    /// Lists every document addressed to the person, answered or not, each with a status badge.
    /// </summary>
    private static async Task<PluginResult> DocsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var gate = await GateAsync(ctx, ct);
        var who = gate.Who!;
        if (gate.Result is not null) return gate.Result!;
        var store = new VereinStore(ctx.Data);
        var board = VereinSettings.BoardList(ctx);
        // Keyed by document, so each document may have at most one answer from this member.
        var answers = (await store.AnswersOfMemberAsync(who.Person.MemberId, ct)).ToDictionary(a => a.DocId);
        var docs = (await store.DocsAsync(false, ct)).Where(d => VereinStore.InAudience(who.Person, d.Audience, board)).ToList();

        var sb = new StringBuilder(Notice(ctx));
        sb.Append("<p class=\"vm-lead\">" + V.H(ctx.T("verein.pub.docsLead")) + "</p>");
        if (docs.Count == 0) sb.Append("<div class=\"vm-empty\">" + V.H(ctx.T("verein.pub.noDocs")) + "</div>");
        else
        {
            sb.Append("<div class=\"vm-rows\">");
            foreach (var d in docs)
            {
                // a stays null for an unanswered document, which selects the "open" badge.
                answers.TryGetValue(d.Id, out var a);
                // Accepted answers show a read, signed or confirmed label by Kind with the answer
                // time; "read" and "sign" are named and every other kind counts as confirm. Any
                // status other than "accepted" shows as declined.
                sb.Append("<a class=\"vm-row\" href=\"" + Base + "/dokumente/" + d.Id + "\"><span class=\"vm-row-main\"><strong>" + V.H(d.Title) + "</strong>" +
                             "<small>" + V.H(KindLabel(ctx, d.Kind)) + (d.Due.Length > 0 ? " · " + V.H(ctx.T("verein.pub.until", V.Date(ctx, d.Due))) : "") + "</small></span>" +
                             (a is null ? "<span class=\"vm-badge warn\">" + V.H(ctx.T("verein.pub.open")) + "</span>"
                                        : a.Status == "accepted"
                                            ? "<span class=\"vm-badge ok\">" + V.H(ctx.T(d.Kind == "read" ? "verein.pub.readOn" : d.Kind == "sign" ? "verein.pub.signedOn" : "verein.pub.confirmedOn", V.Stamp(ctx, a.At))) + "</span>"
                                            : "<span class=\"vm-badge err\">" + V.H(ctx.T("verein.pub.declinedOn", V.Stamp(ctx, a.At))) + "</span>") + "</a>");
            }
            sb.Append("</div>");
        }
        // "docs" marks the documents page as active in the shell.
        return await ShellAsync(ctx, who, "docs", ctx.T("verein.pub.docs"), sb.ToString(), ct);
    }
}
