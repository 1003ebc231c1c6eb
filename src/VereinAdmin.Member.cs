/*
 * Handles one admin page for a club member, both showing it on GET and acting on it on POST. The
 * "id" value picks the mode: "new" opens an empty form for creating a member, and any other value
 * loads a stored person through VereinStore. A POST is matched against the posted action in a
 * fixed order: access, invite, two-factor reset, password, photo and remove. A POST with none of
 * these actions saves the main form. On GET, the form and a column of side cards are built from
 * the person, their login account, their children and the documents they acknowledged.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>
/// Die Mitgliederverwaltung für Vorstand und Schriftführer.
/// </summary>
public static partial class VereinAdmin
{
    /// <summary>
    /// Every POST branch ends in a redirect back to a member page or the list, carrying a
    /// translated notice. The boolean passed as the third argument marks that notice as an error.
    /// Only GET requests reach the page rendering at the end.
    /// </summary>
    public static async Task<PluginResult> MemberAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var idText = ctx.Request.R("id");
        // isNew is true only for the literal id "new". When it is false, person is non-null from
        // the check below onward, which is what the later person! uses rely on.
        var isNew = idText == "new";
        var person = isNew ? null : await store.PersonAsync(Id(ctx), ct);
        // An unknown id ends here for both GET and POST, so none of the actions below can run
        // against a missing person.
        if (!isNew && person == null)
            return PluginResult.NotFound();
        // ein Kind wird auf seiner eigenen Seite unter "Kinder" bearbeitet
        if (person is { Child: true })
            return PluginResult.Redirect("/admin/p/verein/children/" + person.Id);

        // On a new member, the last entry of this list becomes the preselected role in RolesField
        // further down.
        var roles = VereinSettings.RoleList(ctx);

        // The action checks come before the field reads on purpose. A POST whose action matches
        // none of them falls through and is treated as a save of the main form.
        if (ctx.Request.IsPost)
        {
            // Zugang einrichten – ein Mitglied, das noch keines hat, wird erst dadurch
            // eingeladen.
            if (ctx.Request.Action == "access" && person is { HasAccount: false })
                return await SetUpAccessAsync(ctx, store, person, ct);

            // Inviting needs an account, so a person without one is sent back with an error
            // instead of reaching InviteAsync below.
            if (ctx.Request.Action == "invite" && person is { HasAccount: false })
                return PluginResult.Redirect("/admin/p/verein/members/" + person.Id,
                    ctx.T("verein.admin.err.noAccessYet"), true);

            // The notice is chosen in this order. If any mail was lost, the invite counts as
            // failed and is flagged as an error. Otherwise a null Link from InviteAsync gives the
            // "reminded" text, and a non-null one gives the "resent" text.
            if (ctx.Request.Action == "invite" && person != null)
            {
                var invite = await ctx.Members.InviteAsync(person.Email, person.Name, "/mitglied", ct);
                var mail = await SendInviteAsync(ctx, person, invite.Link, ct);
                return PluginResult.Redirect("/admin/p/verein/members/" + person.Id,
                    mail.Refused > 0
                        ? ctx.T("verein.admin.invite.failed")
                        : invite.Link == null
                            ? ctx.T("verein.admin.invite.reminded")
                            : ctx.T("verein.admin.invite.resent"),
                    mail.Refused > 0);
            }

            // Zwei-Faktor-Anmeldung ausschalten und melden, was geschehen ist.
            if (ctx.Request.Action == "reset2fa" && person is { HasAccount: true })
            {
                // This branch is only reached for a person with an account, because the pattern
                // above requires HasAccount. The log line names both the member and the acting
                // admin.
                await ctx.Members.ResetTwoFactorAsync(person.MemberId, ct);
                ctx.Log("Zwei-Faktor-Anmeldung von " + person.Name + " ausgeschaltet von " + ctx.User.Name);
                return PluginResult.Redirect("/admin/p/verein/members/" + person.Id,
                    ctx.T("verein.admin.twofa.reset", person.Name));
            }

            // Kennwort neu setzen (mindestens 8 Zeichen)
            if (ctx.Request.Action == "setpw" && person is { HasAccount: true })
            {
                var pw = ctx.Request.F("newpw");
                // The length is checked here before SetPasswordAsync is ever called. A
                // seven-character entry is turned back with the tooShort error, while an
                // eight-character one is passed on.
                if (pw.Length < 8)
                    return PluginResult.Redirect("/admin/p/verein/members/" + person.Id,
                        ctx.T("verein.admin.pw.tooShort"), true);
                var set = await ctx.Members.SetPasswordAsync(person.MemberId, pw, ct);
                // The log is written only when SetPasswordAsync reports success. !set as the error
                // flag makes a refused password show up as an error.
                if (set)
                    ctx.Log("Passwort für " + person.Name + " gesetzt von " + ctx.User.Name);
                return PluginResult.Redirect("/admin/p/verein/members/" + person.Id,
                    set ? ctx.T("verein.admin.pw.set", person.Name, "/mitglied")
                        : ctx.T("verein.admin.pw.failed"), !set);
            }

            // Foto laden oder entfernen
            if (ctx.Request.Action is "photo" or "nophoto" && person != null)
                return await PhotoPostAsync(ctx, store, person, "/admin/p/verein/members/" + person.Id, ct);

            // The photo file is deleted first, while person.Photo is still at hand, and then the
            // person row is deleted. The login account is removed only if the deleteAccount box
            // was ticked and an account exists. Otherwise the account stays after the person is
            // gone.
            if (ctx.Request.Action == "remove" && person != null)
            {
                if (person.Photo.Length > 0) await ctx.Files.DeleteAsync(person.Photo, ct);
                await store.People.DeleteAsync(person.Id, ct);
                if (V.Checked(ctx.Request.F("deleteAccount")) && person.HasAccount)
                    await ctx.Members.DeleteAsync(person.MemberId, ct);
                ctx.Log("Mitglied " + person.Name + " entfernt von " + ctx.User.Name);
                return PluginResult.Redirect("/admin/p/verein/members", ctx.T("verein.admin.removed", person.Name));
            }

            var first = V.Clip(ctx.Request.F("first"), 80);
            var last = V.Clip(ctx.Request.F("last"), 80);
            // The email is lowercased after clipping, so create and lookup see the same form of
            // the address. It is clipped at 200 here, while the edit path below uses 160.
            var email = V.Clip(ctx.Request.F("email"), 200).ToLowerInvariant();
            var chosenRoles = PostedRoles(ctx);
            var phone = V.Clip(ctx.Request.F("phone"), 40);
            var joined = V.CleanDate(ctx.Request.F("joined"));
            var note = V.Clip(ctx.Request.F("note"), 2000);
            // When creating, active is always true. When editing, it is true unless the "former"
            // box is ticked, so ticking that box stores false. Both create paths pass true
            // directly rather than using this value.
            var active = isNew || !V.Checked(ctx.Request.F("former"));
            // This check applies to creating and editing alike. The error redirect goes back to
            // "new" or to the person's own page, and person is non-null in the second case because
            // isNew is false there.
            if (first.Length == 0 && last.Length == 0)
                return PluginResult.Redirect("/admin/p/verein/members/" + (isNew ? "new" : person!.Id.ToString()),
                    ctx.T("verein.admin.err.name"), true);

            if (isNew && !V.Checked(ctx.Request.F("access")))
            {
                // Beim Anlegen muss nicht gleich ein Zugang her: das Mitglied kommt ins
                // Adressbuch, bekommt Ämter und Felder – und einen Zugang dann, wenn jemand
                // ihn braucht. Die Platzhalter-Zeile gehört zu keinem Konto.
                var newId = await store.SavePersonAsync(0, VereinStore.Placeholder(),
                    first, last, email, phone, chosenRoles, joined, true, note, ct);
                // SavePersonAsync with id 0 returns the new row's id. The passive flag and the
                // details can only be stored after that, keyed by newId.
                await store.SetPassiveAsync(newId, PostedPassive(ctx), ct);
                await store.SaveDetailsAsync(newId, V.CleanDate(ctx.Request.F("born")),
                    V.Clip(ctx.Request.F("street"), 120), V.Clip(ctx.Request.F("zip"), 10), V.Clip(ctx.Request.F("city"), 80),
                    PostedFields(ctx), ct);
                ctx.Log("Mitglied " + (first + " " + last).Trim() + " (ohne Zugang) angelegt von " + ctx.User.Name);
                return PluginResult.Redirect("/admin/p/verein/members/" + newId,
                    ctx.T("verein.admin.created.noAccess", (first + " " + last).Trim()));
            }

            if (isNew)
            {
                // An account needs a real address. An email without '@', or one that
                // VereinMail.IsParked finds parked, is refused before any account is created.
                if (!email.Contains('@') || VereinMail.IsParked(email))
                    return PluginResult.Redirect("/admin/p/verein/members/new",
                        ctx.T("verein.admin.err.emailForAccess"), true);
                var created = await ctx.Members.InviteAsync(email, (first + " " + last).Trim(), "/mitglied", ct);
                // A null Account is handled like a failure even when the status is not Invalid. In
                // that case the accountFailed text is shown instead of emailInvalid.
                if (created.Status == MemberInviteStatus.Invalid || created.Account == null)
                    return PluginResult.Redirect("/admin/p/verein/members/new",
                        created.Status == MemberInviteStatus.Invalid ? ctx.T("verein.admin.err.emailInvalid") : ctx.T("verein.admin.err.accountFailed"), true);

                var account = created.Account;
                // If this account already belongs to a person, the admin is sent to that person's
                // page rather than getting a second row for the same account.
                var existing = await store.PersonOfMemberAsync(account.Id, ct);
                if (existing != null)
                    return PluginResult.Redirect("/admin/p/verein/members/" + existing.Id,
                        ctx.T("verein.admin.err.emailExists"), true);

                // A non-null result from RefuseUnconfirmed stops the creation here, before any
                // person row is written.
                var refusal = RefuseUnconfirmed(ctx, created, "/admin/p/verein/members/new", email);
                if (refusal != null)
                    return refusal;

                // The person row is stored only after every refusal above has been passed, linked
                // to the account returned by InviteAsync.
                var personId = await store.SavePersonAsync(0, account.Id,
                    first, last, email, phone, chosenRoles, joined, true, note, ct);
                await store.SetPassiveAsync(personId, PostedPassive(ctx), ct);
                await store.SaveDetailsAsync(personId, V.CleanDate(ctx.Request.F("born")),
                    V.Clip(ctx.Request.F("street"), 120), V.Clip(ctx.Request.F("zip"), 10), V.Clip(ctx.Request.F("city"), 80),
                    PostedFields(ctx), ct);
                // The person is read back so that the invite mail and the log use the stored Name.
                var saved = await store.PersonAsync(personId, ct);
                var notice = ctx.T("verein.admin.created", (first + " " + last).Trim());
                // Mit gegebenem Kennwort (noch ohne Einladung im Spiel): sofort anmeldefertig
                var initialPw = ctx.Request.F("initpw");
                if (initialPw.Length > 0)
                {
                    // For an account with status Existing, a given initial password is not applied
                    // and the notice says it was kept. For a new account, a false result from
                    // SetPasswordAsync is reported with the initialTooShort text.
                    if (created.Status == MemberInviteStatus.Existing)
                        notice += " " + ctx.T("verein.admin.pw.kept");
                    else
                    {
                        var pwSet = await ctx.Members.SetPasswordAsync(account.Id, initialPw, ct);
                        notice += " " + (pwSet ? ctx.T("verein.admin.pw.initialSet") : ctx.T("verein.admin.pw.initialTooShort"));
                    }
                }
                // Einladungsmail nur auf ausdrückliche Bitte
                if (V.Checked(ctx.Request.F("sendInvite")))
                {
                    // The invite uses created.Link from the InviteAsync call above, so no second
                    // invitation is created.
                    var mail = await SendInviteAsync(ctx, saved!, created.Link, ct);
                    notice += " " + (mail.Refused == 0 ? ctx.T("verein.admin.invite.sent") : ctx.T("verein.admin.invite.notSent"));
                }
                ctx.Log("Mitglied " + saved!.Name + " angelegt von " + ctx.User.Name);
                return PluginResult.Redirect("/admin/p/verein/members/" + personId, notice);
            }

            // Die Adresse eines Mitglieds mit Zugang bleibt beim Bearbeiten.
            var keepMail = person!.HasAccount ? person.Email : V.Clip(ctx.Request.F("email"), 160);
            // The person keeps its Id and MemberId. For a person without an account, the posted
            // email is clipped at 160 and stored as typed, without the lowercasing done when
            // creating.
            await store.SavePersonAsync(person.Id, person.MemberId,
                first, last, keepMail, phone, chosenRoles, joined, active, note, ct);
            await store.SetPassiveAsync(person.Id, PostedPassive(ctx), ct);
            await store.SaveDetailsAsync(person.Id, V.CleanDate(ctx.Request.F("born")),
                V.Clip(ctx.Request.F("street"), 120), V.Clip(ctx.Request.F("zip"), 10), V.Clip(ctx.Request.F("city"), 80),
                PostedFields(ctx), ct);
            return PluginResult.Redirect("/admin/p/verein/members/" + person.Id, ctx.T("verein.admin.saved"));
        }

        // The same form serves creating and editing. Fields are filled from person when it exists
        // and are empty when creating.
        var form = Ui.Form(
            // Grunddaten – Namen, Lebensdaten, Kontakt
            Ui.Heading(ctx.T("verein.admin.person"), 3),
            Ui.Grid(240,
                Ui.Input("first", ctx.T("verein.admin.f.first"), person?.First ?? ""),
                Ui.Input("last", ctx.T("verein.admin.f.last"), person?.Last ?? "")),
            Ui.Grid(240,
                Ui.Input("born", ctx.T("verein.admin.f.born"), person?.Born ?? "", UiInputType.Date),
                Ui.Input("joined", ctx.T("verein.admin.col.joined"), person?.Joined ?? "", UiInputType.Date)),
            Ui.Heading(ctx.T("verein.admin.contact"), 3),
            Ui.Grid(240,
                isNew
                    ? Ui.Input("email", ctx.T("verein.admin.f.email"), "", UiInputType.Email) with { Help = ctx.T("verein.admin.f.emailHelpNew") }
                    : person!.HasAccount
                        ? Ui.KeyValue((ctx.T("verein.admin.f.emailUser"), person.Email))
                        : Ui.Input("email", ctx.T("verein.admin.f.email"), person.Email) with { Help = ctx.T("verein.admin.f.emailHelpParked") },
                Ui.Input("phone", ctx.T("verein.admin.f.phone"), person?.Phone ?? "", UiInputType.Tel)),
            // Adresse
            Ui.Grid(200,
                Ui.Input("street", ctx.T("verein.admin.f.street"), person?.Street ?? ""),
                Ui.Input("zip", ctx.T("verein.admin.f.zip"), person?.Zip ?? ""),
                Ui.Input("city", ctx.T("verein.admin.f.city"), person?.City ?? "")),
            // Im Verein
            Ui.Heading(ctx.T("verein.admin.inClub"), 3),
            MembershipField(ctx, person),
            RolesField(ctx, person?.Roles ?? new[] { roles[^1] }),
            FieldInputs(ctx, person),
            Ui.TextArea("note", ctx.T("verein.admin.f.note"), person?.Note ?? "", 3) with
            { Help = isNew ? null : ctx.T("verein.admin.f.noteHelp") },
            // Zugang – nur beim Anlegen; auf Wunsch gleich mit Kennwort und Einladungsmail.
            isNew ? Ui.Heading(ctx.T("verein.admin.access.heading"), 3) : null,
            isNew ? Ui.Checkbox("access", ctx.T("verein.admin.access.create", "/mitglied"), true) with
                { Help = ctx.T("verein.admin.access.createHelp") } : null,
            isNew ? Ui.Input("initpw", ctx.T("verein.admin.f.initpw"), "") with
                { Help = ctx.T("verein.admin.f.initpwHelp") } : null,
            isNew
                ? Ui.Checkbox("sendInvite", ctx.T("verein.admin.f.sendInvite"), true)
                : FormerBox(ctx, person),
            Ui.FormActions(
                Ui.Submit(isNew ? ctx.T("verein.admin.create") : ctx.T("verein.admin.save")),
                Ui.Button(ctx.T("verein.admin.back"), "/admin/p/verein/members", UiButtonKind.Subtle)));

        // Creating a member shows only the form, so none of the store reads for answers, documents
        // or people below happen for a new member.
        if (isNew)
            return Page(Ui.Card(form), ctx.T("verein.admin.members.new"));

        // Was das Mitglied zur Kenntnis genommen hat, unter seinem Namen
        var answers = await store.AnswersOfMemberAsync(person!.MemberId, ct);
        // Titel der Unterlagen – auch der abgelegten, damit eine alte Bestätigung im
        // Protokoll einen Namen hat statt einer nackten Zahl
        var docs = (await store.DocsAsync(false, ct)).Concat(await store.DocsAsync(true, ct)).ToDictionary(d => d.Id);
        // Kinder und Zugangsdaten
        var people = await store.PeopleAsync(ct);
        // ChildrenOf is given the full people list and the person, and everyone it returns gets a
        // row in the children card.
        var children = VereinStore.ChildrenOf(people, person).ToList();
        // A login record is looked up only for a person with an account. Without one, login stays
        // null and the two-factor card below is left out.
        var login = person.HasAccount ? await ctx.Members.FindAsync(person.MemberId, ct) : null;
        // twoFactor is false whenever login is null, so TwoFactorOf is only called on a found
        // record.
        var twoFactor = login != null && TwoFactorOf(login);

        // A card that does not apply is left as null in this list: the two-factor card without a
        // login and the password card without an account. The 2FA card shows the "offRequired"
        // warning when TwoFactorRequired holds for someone with a board role. It offers
        // the switch-off button only while two-factor is on. In the access card, a parkable email
        // shows no submit button, so access cannot be set up from there. The confirmations are
        // listed newest first by At.
        var cards = new List<UiNode?>
        {
            PhotoCard(ctx, person),
            // Zwei-Faktor-Anmeldung: nur ablesen, beim Ausschalten fragen.
            login == null ? null : Ui.Card(ctx.T("verein.admin.twofa"),
                twoFactor
                    ? Ui.Badge(ctx.T("verein.admin.twofa.on"), UiTone.Success)
                    : Ui.Badge(VereinSettings.TwoFactorRequired(ctx, person.Roles.Any(r => VereinSettings.BoardList(ctx).Contains(r, StringComparer.OrdinalIgnoreCase)))
                        ? ctx.T("verein.admin.twofa.offRequired") : ctx.T("verein.admin.twofa.off"), UiTone.Warning),
                twoFactor ? Ui.Muted(ctx.T("verein.admin.twofa.lostPhone")) : Ui.Muted(ctx.T("verein.admin.twofa.onlyMember")),
                twoFactor ? Act(ctx.T("verein.admin.twofa.switchOff"), "reset2fa", confirm: ctx.T("verein.admin.twofa.switchOffConfirm", person.Name), kind: UiButtonKind.Danger, icon: "ti-shield-off") : null),
            Ui.Card(ctx.T("verein.admin.tab.children"),
                children.Count == 0
                    ? Ui.Muted(ctx.T("verein.admin.noneEntered"))
                    : Ui.Stack(children.Select(c => Child(ctx, c)).ToArray()),
                Ui.Button(ctx.T("verein.admin.members.addChild"), "/admin/p/verein/children/new?eltern=" + person!.Id, UiButtonKind.Subtle, "ti-mood-kid", true)),
            // Zugang: einrichten oder erneut einladen – je nach Lage
            Ui.Card(person.HasAccount ? ctx.T("verein.admin.badge.access")
                : ctx.T("verein.admin.access.setUp"), !person.HasAccount ? Ui.Form(
                    Ui.Muted(VereinMail.IsParked(person.Email)
                        ? ctx.T("verein.admin.access.parked")
                        : ctx.T("verein.admin.access.with", person.Email)),
                    Ui.Input("initpw", ctx.T("verein.admin.f.initpw"), "") with
                        { Help = ctx.T("verein.admin.f.min8") },
                    Ui.Checkbox("sendInvite", ctx.T("verein.admin.f.sendInvite"), false),
                    Ui.FormActions(VereinMail.IsParked(person.Email) ? null : Ui.Submit(ctx.T("verein.admin.access.setUp"), UiButtonKind.Primary, "action", "access", ctx.T("verein.admin.access.confirm", person.Email))))
                    : Ui.Inline(Act(ctx.T("verein.admin.invite.again"), "invite", kind: UiButtonKind.Subtle, icon: "ti-mail"))),
            person.HasAccount ? Ui.Card(ctx.T("verein.admin.pw.setTitle"),
                Ui.Form(
                    Ui.Input("newpw", ctx.T("verein.admin.pw.new"), "") with { Help = ctx.T("verein.admin.pw.newHelp") },
                    Ui.FormActions(Ui.Submit(ctx.T("verein.admin.pw.setTitle"), UiButtonKind.Subtle, "action", "setpw", ctx.T("verein.admin.pw.confirm"))))) : null,
            Ui.Card(ctx.T("verein.admin.confirmations"),
                answers.Count == 0
                    ? Ui.Muted(ctx.T("verein.admin.noneYet"))
                    : Ui.Table(new[] { Ui.Column(ctx.T("verein.admin.col.doc")), Ui.Column(ctx.T("verein.admin.col.answer")), Ui.Column(ctx.T("verein.admin.col.when")) },
                        answers.OrderByDescending(a => a.At).Select(a => AnswerRow(ctx, docs, a)))),
            Ui.Card(ctx.T("verein.admin.remove"), Ui.Form(
                Ui.Checkbox("deleteAccount", ctx.T("verein.admin.deleteAccount"), false),
                Ui.FormActions(Ui.Submit(ctx.T("verein.admin.removeFromClub"), UiButtonKind.Danger, "action", "remove", ctx.T("verein.admin.member.removeConfirm", person.Name))))),
        };

        // The page head shows the person's roles joined with ", " above the person's name. The
        // form sits in one column and the cards in the other.
        var body = Ui.Stack(
            Ui.PageHead(string.Join(", ", person.Roles), person.Name),
            Ui.Columns(
                new UiNode[] { Ui.Card(form) },
                cards));

        return Page(body, person.Name);
    }

    /// <summary>Eine Zeile der Kinder-Karte: Name als Link, Alter und bei Ausgetretenen der
    ///  Austrittsgrund.</summary>
    private static UiNode Child(IPluginContext ctx, Person c)
        => Ui.Inline(Ui.Link(c.Name, "/admin/p/verein/children/" + c.Id),
            Age(c.Born) is { } y ? Ui.Badge(ctx.T("verein.admin.years", y), UiTone.Info) : null,
            c.Active ? null : Ui.Badge(InactiveLabel(ctx, c), UiTone.Muted));
}
