/*
 * Adds a members' branch to the header menu when the signed-in member's club person is active. The
 * provider looks up that person and checks their roles against the configured board roles. It
 * counts the documents aimed at them that they have not yet answered. That count becomes a badge
 * on both the branch and its documents entry.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>
/// Der eigene Zweig im Kopfmenü für aktive Vereinsmitglieder: Übersicht,
/// Dokumente (mit der Zahl der noch offenen), Termine, Kalender, Dateien,
/// Mitglieder, für den Vorstand dessen Seite, Profil und Abmelden. Ohne
/// angemeldetes, aktives Mitglied erscheint er nicht.
/// </summary>
public static class VereinMenu
{
    public static void Configure(IPluginBuilder b)
    {
        b.Menu(new PluginMenuProvider(async (ctx, menu, ct) =>
        {
            // Any other menu, or a visitor who is not signed in, gets no entries.
            if (menu != "header" || ctx.Member is null) return [];
            var store = new VereinStore(ctx.Data);
            var p = await store.PersonOfMemberAsync(ctx.Member.Id, ct);
            // The pattern rejects a missing person and an inactive one alike.
            if (p is not { Active: true }) return [];
            var boardRoles = VereinSettings.BoardList(ctx);
            // Any role found in the board list, ignoring case, makes the person board; this only
            // adds the entry at Order 7.
            bool board = p.Roles.Any(r => boardRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
            // Wie viel wartet? Alles, was einen angeht und noch nicht beantwortet
            // ist – Bestätigen, Unterschreiben und Lesen.
            var answers = await store.AnswersOfMemberAsync(p.MemberId, ct);
            // Any answer at all marks a document as done; for example, three documents in the
            // person's audience with one answered give a badge of 2.
            var answered = answers.Select(a => a.DocId).ToHashSet();
            int open = (await store.DocsAsync(false, ct))
                .Count(d => VereinStore.InAudience(p, d.Audience, boardRoles) && !answered.Contains(d.Id));
            // When nothing is open, the badge stays null rather than showing "0".
            var kids = new List<MenuEntry>
            {
                new(ctx.T("verein.menu.overview"), "/mitglied") { Icon = "home", Order = 1 },
                new(ctx.T("verein.menu.docs"), "/mitglied/dokumente") { Icon = "file-check", Order = 2, Badge = open > 0 ? open.ToString() : null },
                new(ctx.T("verein.menu.events"), "/mitglied/termine") { Icon = "calendar", Order = 3 },
                new(ctx.T("verein.menu.calendar"), "/mitglied/kalender") { Icon = "calendar-month", Order = 4 },
                new(ctx.T("verein.menu.files"), "/mitglied/dateien") { Icon = "photo", Order = 5 },
                new(ctx.T("verein.menu.directory"), "/mitglied/mitglieder") { Icon = "users", Order = 6 },
            };
            if (board) kids.Add(new(ctx.T("verein.menu.board"), "/mitglied/vorstand") { Icon = "clipboard-list", Order = 7 });
            kids.Add(new(ctx.T("verein.menu.profile"), "/mitglied/profil") { Icon = "user", Order = 8 });
            // Order 99 keeps sign-out after the profile (8) and the optional board entry (7).
            kids.Add(new(ctx.T("verein.menu.signOut"), "/mitglied/abmelden") { Icon = "logout", Order = 99 });
            return
            [
                new MenuEntry(ctx.T("verein.menu.members"), "/mitglied")
                {
                    Icon = "users-group",
                    Order = 900,
                    Badge = open > 0 ? open.ToString() : null,
                    Children = kids
                }
            ];
        }));
    }
}
