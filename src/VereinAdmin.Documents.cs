/*
 * Builds the club's admin pages for member access and for documents, and produces document files,
 * printable letters, proofs and CSV exports. Access setup invites the person's address as an
 * account and links the account id to the person. Any orphaned replies under a negative id are
 * then moved to that account, and the stored person is reloaded before optional password and
 * welcome mail. Each document handler creates a VereinStore over ctx.Data, loads the document by
 * route id, and derives its audience with VereinStore.Audience from the people and the board list.
 * Answers are keyed by member id and matched against that audience.
 */
using NorreRo.Plugin.Abstractions;
using System.Text;

namespace NorreRo.Plugin.Verein;

// Der Administrationsteil des Vereins: Mitgliedszugänge, Dokumente mit Antworten und Sitzungen.
public static partial class VereinAdmin
{
    private static async Task<PluginResult> SetUpAccessAsync(IPluginContext ctx, VereinStore store, Person p,
        CancellationToken ct)
    {
        // Every redirect in this method returns to the person's admin page, so errors and success
        // notices show up in the same place.
        string back = "/admin/p/verein/members/" + p.Id;
        // Eine Platzhalter-Adresse oder eine ohne @ taugt nicht für einen Zugang.
        if (VereinMail.IsParked(p.Email) || !p.Email.Contains('@'))
            return PluginResult.Redirect(back, ctx.T("verein.admin.err.realEmail"), true);
        // The address is trimmed before the invite, and the same trimmed value is stored below, so
        // the account and the person keep one spelling.
        MemberInviteResult invite = await ctx.Members.InviteAsync(p.Email.Trim(), p.Name, "/mitglied", ct);
        // The method stops before any write, so an invalid address never leaves a half-linked
        // person.
        if (invite.Status == MemberInviteStatus.Invalid || invite.Account == null)
            return PluginResult.Redirect(back, ctx.T("verein.admin.err.emailInvalid"), true);
        Person? holder = await store.PersonOfMemberAsync(invite.Account.Id, ct);
        // If the account already belongs to a different person, the method refuses, because one
        // account must not be linked to two persons. A repeat setup for the same person gets past
        // this check.
        if (holder != null && holder.Id != p.Id)
            return PluginResult.Redirect(back, ctx.T("verein.admin.err.emailExistsName", holder.Name), true);
        // A non-null result from RefuseUnconfirmed ends the setup before anything is stored.
        PluginResult? unconfirmed = RefuseUnconfirmed(ctx, invite, back, p.Email.Trim());
        if (unconfirmed != null) return unconfirmed;
        // p still holds the old MemberId after this update, so the negative check on the next step
        // sees the value from before the account was linked.
        await store.People.UpdateAsync(p.Id, new Dictionary<string, object?>
        {
            ["member_id"] = invite.Account.Id,
            ["email"] = p.Email.Trim()
        }, ct);
        // Hatte die Person schon (verwaiste) Rückmeldungen, gehören sie nun dem Konto.
        if (p.MemberId < 0) await MoveRepliesAsync(store, p.MemberId, invite.Account.Id, ct);
        // The person is reloaded so the mail below uses the stored member_id and trimmed email.
        // The null-forgiving operator assumes the row still exists right after the update.
        Person person = (await store.PersonAsync(p.Id, ct))!;
        string notice = ctx.T("verein.admin.access.done");
        string? initpw = ctx.Request.F("initpw");
        // An initial password is only set when one was entered and the account is new, so an
        // existing member's password is never replaced here. A false result from SetPasswordAsync
        // shows the too-short notice instead.
        if (initpw != null && initpw.Length > 0 && invite.Status != MemberInviteStatus.Existing)
            notice += " " + (await ctx.Members.SetPasswordAsync(invite.Account.Id, initpw, ct)
                ? ctx.T("verein.admin.pw.initialSetShort") : ctx.T("verein.admin.pw.initialTooShortShort"));
        // The welcome mail is optional. The notice reports it as sent only when no recipient was
        // refused.
        if (V.Checked(ctx.Request.F("sendInvite")))
        {
            (_, int refused) = await SendInviteAsync(ctx, person, invite.Link, ct);
            notice += " " + (refused == 0 ? ctx.T("verein.admin.invite.sent") : ctx.T("verein.admin.invite.notSent"));
        }
        ctx.Log("Zugang für " + person.Name + " eingerichtet von " + ctx.User.Name);
        return PluginResult.Redirect(back, notice);
    }

    // Eine verwaiste Rückmeldung bekommt die Konto-Nummer – oder, wo es sonst eine doppelte
    // Rückmeldung zum selben Termin gäbe, wird sie gelöscht.
    private static async Task MoveRepliesAsync(VereinStore store, long from, long to, CancellationToken ct)
    {
        // taken holds the event ids the account already has a reply for. For example, if the
        // account has a reply for event 7 and the orphan replies cover events 7 and 9, the orphan
        // reply for 7 is deleted and the one for 9 is moved.
        HashSet<long> taken = (await store.RepliesOfMemberAsync(to, ct))
            .Select(r => r.EventId).ToHashSet();
        foreach (EventReply r in await store.RepliesOfMemberAsync(from, ct))
        {
            if (taken.Contains(r.EventId))
                await store.Replies.DeleteAsync(r.Id, ct);
            else
                await store.Replies.UpdateAsync(r.Id, new Dictionary<string, object?>
                {
                    ["member_id"] = to
                }, ct);
        }
    }

    /// <summary>
    /// A null welcomeLink means no password link exists for the account. The mail then points to
    /// origin plus /mitglied and tells the member to log in with the existing password. The result
    /// is the (sent, refused) pair from VereinMail.SendAsync.
    /// </summary>
    private static Task<(int Sent, int Refused)> SendInviteAsync(IPluginContext ctx, Person p,
        string? welcomeLink, CancellationToken ct) => VereinMail.SendAsync(ctx, "verein.welcome", [p],
        _ => new Dictionary<string, string>
        {
            ["email"] = p.Email,
            ["link"] = welcomeLink ?? VereinMail.Origin(ctx) + "/mitglied",
            ["schritt"] = welcomeLink == null
                ? "Du hast schon ein Konto auf unserer Website – melde dich hier einfach mit deinem bisherigen Passwort an:"
                : "Klick auf den Link und lege dein Passwort fest – danach bist du direkt angemeldet (der Link gilt 14 Tage):"
        }, ct);

    // Übersicht: laufende Dokumente oder das Archiv, mit gegebenen Antworten.
    private static async Task<PluginResult> DocsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        // Only the exact query value 1 opens the archive. Any other value shows the current
        // documents.
        bool archived = ctx.Request.Q("archiv") == "1";
        IReadOnlyList<Doc> docs = await store.DocsAsync(archived, ct);
        // Only active people count toward each document's audience in this list, while the
        // single-document page below uses all people.
        List<Person> people = (await store.PeopleAsync(ct)).Where(p => p.Active).ToList();
        IReadOnlyList<Answer> answers = await store.AllAnswersAsync(ct);
        IReadOnlyList<string> board = VereinSettings.BoardList(ctx);
        var table = Ui.Table([
            Ui.Column(ctx.T("verein.admin.col.title")), NotOnPhone(Ui.Column(ctx.T("verein.admin.col.kind"))), Ui.Column(ctx.T("verein.admin.col.for"), false, false),
            Ui.Column(ctx.T("verein.admin.col.due"), false, false), Ui.Column(ctx.T("verein.admin.col.answered"), false, false),
            NotOnPhone(Ui.Column(ctx.T("verein.admin.col.created"), false, false))
        ], docs.Select(d =>
        {
            // The audience is computed again for every document. Answers from members outside it
            // are not counted, so a document with 5 targets and 3 matching answers shows 3 / 5 in
            // warning tone, and 5 / 5 turns success. An empty audience shows a dash.
            HashSet<long> target = VereinStore.Audience(people, d.Audience, board)
                .Select(p => p.MemberId).ToHashSet();
            int done = answers.Count(a => a.DocId == d.Id && target.Contains(a.MemberId));
            return Ui.RowFor(d.Title, Ui.Link(d.Title, "/admin/p/verein/docs/" + d.Id), Kind(ctx, d.Kind),
                AudienceLabel(ctx, d.Audience), d.Due.Length > 0 ? V.Date(ctx, d.Due) : "–",
                (UiNode)(target.Count == 0 ? Ui.Muted("–") : Ui.Badge($"{done} / {target.Count}",
                    done >= target.Count ? UiTone.Success : UiTone.Warning)), V.Stamp(ctx, d.Created));
        }), ctx.T("verein.admin.docs.search"), emptyText: archived
            ? ctx.T("verein.admin.archiveEmpty") : ctx.T("verein.admin.docs.none")) with
        { Below = [Ui.Button(ctx.T("verein.admin.docs.new"), "/admin/p/verein/docs/new", icon: "ti-file-plus")] };
        return Page(Ui.Stack(
            Ui.Tabs(Ui.Tab(ctx.T("verein.admin.tab.current"), "/admin/p/verein/docs", !archived),
                    Ui.Tab(ctx.T("verein.admin.tab.archive"), "/admin/p/verein/docs?archiv=1", archived)),
            table), ctx.T("verein.admin.nav.docs"));
    }

    /// <summary>
    /// Any kind other than sign or read, including an empty or unknown one, gets the confirm label.
    /// </summary>
    private static string Kind(IPluginContext ctx, string k) => k switch
    {
        "sign" => ctx.T("verein.admin.kind.sign"),
        "read" => ctx.T("verein.admin.kind.read"),
        _ => ctx.T("verein.admin.kind.confirm")
    };

    // Ein Dokument: mit seinen Antworten, Datei, Erinnerung, Archiv.
    private static async Task<PluginResult> DocAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        // The literal route id new is checked before Id parses the route, so it opens the creation
        // form instead of a lookup.
        if (ctx.Request.R("id") == "new") return await NewDocAsync(ctx, ct, store);
        Doc? d = await store.DocAsync(Id(ctx), ct);
        if (d == null) return PluginResult.NotFound();
        IReadOnlyList<string> board = VereinSettings.BoardList(ctx);
        // Inactive people are included here, unlike the overview list, so the counts on this page
        // can differ from the overview badge.
        List<Person> people = (await store.PeopleAsync(ct)).ToList();
        List<Person> target = VereinStore.Audience(people, d.Audience, board).ToList();
        IReadOnlyList<Answer> answersList = await store.AnswersOfDocAsync(d.Id, ct);
        // This assumes at most one answer per member for a document. A second answer with the same
        // MemberId would make ToDictionary throw.
        Dictionary<long, Answer> answers = answersList.ToDictionary(a => a.MemberId);
        if (ctx.Request.IsPost)
        {
            switch (ctx.Request.Action)
            {
                case "remind":
                {
                    // Reminders go only to audience members without any answer, accepted or
                    // declined.
                    List<Person> open = target.Where(p => !answers.ContainsKey(p.MemberId)).ToList();
                    (int sent, int failed) = await VereinMail.SendAsync(ctx, "verein.reminder", open,
                        _ => DocValues(ctx, d), ct);
                    // The redirect is marked as an error as soon as one mail failed.
                    return PluginResult.Redirect("/admin/p/verein/docs/" + d.Id, ctx.T("verein.admin.reminderX", Sent(ctx, sent, failed)), failed > 0);
                }
                case "archive":
                    // The flag is toggled, and the notice is chosen from the value before the
                    // toggle.
                    await store.Docs.UpdateAsync(d.Id, new Dictionary<string, object?> { ["archived"] = !d.Archived }, ct);
                    return PluginResult.Redirect("/admin/p/verein/docs/" + d.Id, d.Archived ? ctx.T("verein.admin.activeAgain") : ctx.T("verein.admin.doc.archived"));
                case "delete":
                    // Ein Dokument mit Antworten bleibt als Beleg erhalten.
                    if (answers.Count > 0) return PluginResult.Redirect("/admin/p/verein/docs/" + d.Id, ctx.T("verein.admin.doc.noDelete"), true);
                    // The stored file is removed before the document row.
                    if (d.File.Length > 0) await ctx.Files.DeleteAsync(d.File, ct);
                    await store.Docs.DeleteAsync(d.Id, ct);
                    return PluginResult.Redirect("/admin/p/verein/docs", ctx.T("verein.admin.deleted"));
                default:
                    // An unknown action changes nothing and just returns to the document.
                    return PluginResult.Redirect("/admin/p/verein/docs/" + d.Id);
            }
        }
        // Only audience members are counted, so answers shown under other answers do not raise
        // this figure.
        int withAnswer = target.Count(p => answers.ContainsKey(p.MemberId));
        // Ordering by the ContainsKey boolean puts people without an answer first, because false
        // sorts before true, and then sorts by last name.
        var rows = Ui.Table([Ui.Column(ctx.T("verein.admin.col.name")), Ui.Column(ctx.T("verein.admin.col.answer")), Ui.Column(ctx.T("verein.admin.col.signature"), false, false),
            Ui.Column(ctx.T("verein.admin.col.when"), false, false), Ui.Column(ctx.T("verein.admin.col.address"), false, false)],
            target.OrderBy(p => answers.ContainsKey(p.MemberId)).ThenBy(p => p.Last).Select(p =>
            {
                answers.TryGetValue(p.MemberId, out Answer? a);
                return Ui.RowFor(p.Name, Ui.Link(p.Name, "/admin/p/verein/members/" + p.Id),
                    a == null ? Ui.Badge(ctx.T("verein.admin.ans.open"), UiTone.Warning)
                    : a.Status == "accepted" ? Ui.Badge(d.Kind == "read" ? ctx.T("verein.admin.ans.read")
                        : d.Kind == "sign" ? ctx.T("verein.admin.ans.signed") : ctx.T("verein.admin.ans.confirmed"), UiTone.Success)
                    : Ui.Badge(ctx.T("verein.admin.ans.declined"), UiTone.Danger),
                    a?.Signature ?? "", V.Stamp(ctx, a?.At), a?.Ip ?? "");
            }), ctx.T("verein.admin.searchNames"), emptyText: ctx.T("verein.admin.doc.nobody"));
        // Answers from members who are no longer in the audience are listed separately, so they
        // stay visible without skewing the counts.
        List<Answer> strangers = answers.Values.Where(a => !target.Any(p => p.MemberId == a.MemberId)).ToList();
        var left = new List<UiNode>();
        left.Add(Ui.Card(ctx.T("verein.admin.text"), Ui.Html("<div class=\"vm-text\">" + V.Paragraphs(d.Body) + "</div>"),
            d.File.Length > 0 ? Ui.Button(d.FileName.Length > 0 ? d.FileName : ctx.T("verein.admin.file"), $"/admin/p/verein/docs/{d.Id}/file", UiButtonKind.Secondary, "ti-download", true) : null));
        left.Add(Ui.Card(ctx.T("verein.admin.doc.answersOf", withAnswer, target.Count), rows));
        left.Add(strangers.Count > 0 ? Ui.Card(ctx.T("verein.admin.doc.otherAnswers"), Ui.Table([Ui.Column(ctx.T("verein.admin.badge.member")), Ui.Column(ctx.T("verein.admin.col.answer")), Ui.Column(ctx.T("verein.admin.col.when"))],
            strangers.Select(a => Ui.Row(people.FirstOrDefault(p => p.MemberId == a.MemberId)?.Name ?? ctx.T("verein.admin.deletedMember"), a.Status == "accepted" ? AcceptedLabel(ctx, d.Kind) : ctx.T("verein.admin.ans.declined"), V.Stamp(ctx, a.At))), null, 0, "")) : null);
        var right = new List<UiNode>();
        right.Add(Ui.Card(ctx.T("verein.admin.details"), Ui.KeyValue(
            (ctx.T("verein.admin.col.kind"), Kind(ctx, d.Kind)), (ctx.T("verein.admin.col.for"), AudienceLabel(ctx, d.Audience)),
            (ctx.T("verein.admin.col.due"), d.Due.Length > 0 ? V.Date(ctx, d.Due) : "–"),
            (ctx.T("verein.admin.col.created"), V.Stamp(ctx, d.Created) + (d.CreatedBy.Length > 0 ? " " + ctx.T("verein.admin.byX", d.CreatedBy) : "")),
            (ctx.T("verein.admin.col.status"), d.Archived ? ctx.T("verein.admin.tab.archive") : ctx.T("verein.admin.statusActive")))));
        // The remind button is hidden for archived documents or when everyone has answered. The
        // delete button only appears when there are no answers, which matches the check in the
        // POST handler.
        right.Add(Ui.Card(ctx.T("verein.admin.actions"), Ui.Inline(
            d.Archived || target.Count == withAnswer ? null : Act(ctx.T("verein.admin.doc.remindOpen", target.Count - withAnswer), "remind", null, UiButtonKind.Primary, ctx.T("verein.admin.doc.remindConfirm"), "ti-mail"),
            Ui.Button(ctx.T("verein.admin.pdfPrint"), $"/admin/p/verein/docs/{d.Id}/pdf", UiButtonKind.Secondary, "ti-printer", true),
            Ui.Button(ctx.T("verein.admin.doc.proofPdf"), $"/admin/p/verein/docs/{d.Id}/pdf?nachweis=1", UiButtonKind.Secondary, "ti-file-certificate", true),
            Ui.Button(ctx.T("verein.admin.members.csv"), $"/admin/p/verein/docs/{d.Id}/csv", UiButtonKind.Secondary, "ti-file-spreadsheet", true),
            Act(d.Archived ? ctx.T("verein.admin.reactivate") : ctx.T("verein.admin.archive"), "archive", null, UiButtonKind.Secondary, icon: "ti-archive"),
            answers.Count == 0 ? Act(ctx.T("verein.admin.delete"), "delete", null, UiButtonKind.Danger, ctx.T("verein.admin.doc.deleteConfirm"), "ti-trash") : null)));
        return Page(Ui.Columns(left, right), d.Title);
    }

    /// <summary>
    /// These values fill the reminder mail's placeholders. The link goes to the member-area page of
    /// the document.
    /// </summary>
    private static Dictionary<string, string> DocValues(IPluginContext ctx, Doc d) => new()
    {
        ["titel"] = d.Title,
        ["aufgabe"] = VereinMail.TaskWord(d.Kind),
        ["frist"] = VereinMail.Due(d.Due),
        ["doc_url"] = VereinMail.Origin(ctx) + "/mitglied/dokumente/" + d.Id
    };

    // Die Datei eines Dokuments.
    private static async Task<PluginResult> DocFileAsync(IPluginContext ctx, CancellationToken ct)
    {
        Doc? d = await new VereinStore(ctx.Data).DocAsync(Id(ctx), ct);
        // A document without a stored file is treated as not found.
        return d == null || d.File.Length == 0 ? PluginResult.NotFound()
            : await VereinPublic.ServeAsync(ctx, d.File, d.FileName, d.FileType, ct);
    }

    // Beleg als druckbares Schreiben – oder als Nachweisliste mit allen Unterschriften und
    // Online-Rückmeldungen. Der Nachweis ist das Schreiben plus die Tabelle.
    private static async Task<PluginResult> DocPdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        Doc? d = await store.DocAsync(Id(ctx), ct);
        if (d == null) return PluginResult.NotFound();
        List<(string, Answer?)>? proof = null;
        // With nachweis=1, every audience member is listed by last and first name with their
        // answer, or null if they have not answered. Without it, proof stays null and only the
        // letter is printed.
        if (ctx.Request.Q("nachweis") == "1")
        {
            IReadOnlyList<Person> people = await store.PeopleAsync(ct);
            Dictionary<long, Answer> answers = (await store.AnswersOfDocAsync(d.Id, ct)).ToDictionary(a => a.MemberId);
            proof = VereinStore.Audience(people, d.Audience, VereinSettings.BoardList(ctx))
                .OrderBy(p => p.Last).ThenBy(p => p.First)
                .Select(p => (p.Name, answers.TryGetValue(p.MemberId, out Answer? a) ? a : null)).ToList();
        }
        // The proof suffix is added to the file title only when the proof table is included.
        return VereinPrint.Result(VereinPrint.Document(await VereinPrint.LetterheadAsync(ctx, ct), d, null, proof),
            d.Title + (proof == null ? "" : " " + ctx.T("verein.admin.file.proof")));
    }

    // Einladung oder Protokoll einer Sitzung als Schreiben.
    private static async Task<PluginResult> MeetingPdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        Meeting? m = await new VereinStore(ctx.Data).MeetingAsync(Id(ctx), ct);
        if (m == null) return PluginResult.NotFound();
        // Only teil=protokoll prints the minutes. Any other value prints the invitation.
        bool minutes = ctx.Request.Q("teil") == "protokoll";
        return VereinPrint.Result(VereinPrint.Meeting(await VereinPrint.LetterheadAsync(ctx, ct), m, minutes),
            (minutes ? ctx.T("verein.admin.file.minutes") : ctx.T("verein.admin.file.invitation")) + " " + m.Title);
    }

    // Antworten als CSV – gefiltert auf den Kreis des Dokuments, Name, Adresse, Antwort, Unterschrift, Zeit, IP.
    private static async Task<PluginResult> DocCsvAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        Doc? d = await store.DocAsync(Id(ctx), ct);
        if (d == null) return PluginResult.NotFound();
        IReadOnlyList<Person> people = await store.PeopleAsync(ct);
        Dictionary<long, Answer> answers = (await store.AnswersOfDocAsync(d.Id, ct)).ToDictionary(a => a.MemberId);
        // The byte order mark lets spreadsheet programs recognise UTF-8. Rows end with CRLF and
        // fields are joined with semicolons after passing through CsvCell.
        var sb = new StringBuilder("\uFEFF" + ctx.T("verein.admin.csv.docHeader") + "\r\n");
        // Rows follow the audience order as returned, unsorted, and include open entries. Answers
        // from members outside the audience are left out.
        foreach (Person p in VereinStore.Audience(people, d.Audience, VereinSettings.BoardList(ctx)))
        {
            answers.TryGetValue(p.MemberId, out Answer? a);
            sb.Append(string.Join(";", CsvCell(p.Name), CsvCell(p.Email),
                CsvCell(a == null ? ctx.T("verein.admin.ans.open") : a.Status == "accepted" ? ctx.T("verein.admin.yes") : ctx.T("verein.admin.ans.declined")),
                CsvCell(a?.Signature ?? ""), CsvCell(V.Stamp(ctx, a?.At)), CsvCell(a?.Ip ?? ""))).Append("\r\n");
        }
        return PluginResult.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv; charset=utf-8", V.SafeName(d.Title) + ".csv");
    }

    // Die Art einer Sitzung als Wort – ein unbekannter Wert bleibt, wie er ist.
    internal static string MeetingKindLabel(IPluginContext ctx, string kind) =>
        Array.IndexOf(MeetingKinds, kind) switch
        {
            0 => ctx.T("verein.admin.mkind.board"),
            1 => ctx.T("verein.admin.mkind.members"),
            2 => ctx.T("verein.admin.mkind.annual"),
            3 => ctx.T("verein.admin.mkind.talk"),
            4 => ctx.T("verein.admin.mkind.other"),
            _ => kind
        };
}
