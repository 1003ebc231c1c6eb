/*
 * Serves the admin page for a single child record, for both adding and editing. A GET builds the
 * edit form, or an empty form when the id is "new". A POST changes the photo, deletes the child,
 * or validates and saves the form fields. All reads and writes go through one VereinStore built on
 * the plugin data. Every POST ends in a redirect that carries a message.
 */
namespace NorreRo.Plugin.Verein;

public static partial class VereinAdmin
{
    public static async Task<PluginResult> ChildAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var isNew = ctx.Request.R("id") == "new";
        // When the id is "new" the lookup is skipped, so after the check below person is null only
        // for a new child.
        var person = isNew ? null : await store.PersonAsync(Id(ctx), ct);

        // An id that belongs to an adult also gives NotFound, so this page never edits adults.
        if (!isNew && (person is null || !person.Child))
            return PluginResult.NotFound();

        // Inactive adults stay in this list so existing guardians still resolve, but they are left
        // out of the tag choices offered below.
        var adults = (await store.PeopleAsync(ct)).Where(p => !p.Child).ToList();
        var roles = VereinSettings.RoleList(ctx);

        if (ctx.Request.IsPost)
        {
            // Photo and remove actions need a saved record; on a new child they fall through to
            // the normal save path.
            if (person is not null && ctx.Request.Action is "photo" or "nophoto")
                return await PhotoPostAsync(ctx, store, person, "/admin/p/verein/children/" + person.Id, ct);

            if (person is not null && ctx.Request.Action == "remove")
            {
                // The photo file goes first, then the replies matched on member id, then the
                // person record itself.
                if (person.Photo.Length > 0) await ctx.Files.DeleteAsync(person.Photo, ct);
                await store.Replies.DeleteWhereAsync(DataQuery.Everything.Eq("member_id", person.MemberId), ct);
                await store.People.DeleteAsync(person.Id, ct);
                return PluginResult.Redirect("/admin/p/verein/members", ctx.T("verein.admin.removed", person.Name));
            }

            var first = V.Clip(ctx.Request.F("first"), 80);
            var last = V.Clip(ctx.Request.F("last"), 80);
            // The field posts adults' names; each is matched to an adult ignoring case, names
            // that match no adult are dropped and duplicates collapse.
            var guardians = ctx.Request.F("guardians").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(g => adults.FirstOrDefault(a => string.Equals(a.Name, g, StringComparison.OrdinalIgnoreCase))?.Id ?? 0L).Where(g => g > 0).Distinct().ToList();

            // Failed validation saves nothing and returns to the same form with an error.
            if (first.Length == 0)
                return PluginResult.Redirect("/admin/p/verein/children/" + (isNew ? "new" : person!.Id), ctx.T("verein.admin.err.firstName"), error: true);
            if (guardians.Count == 0)
                return PluginResult.Redirect("/admin/p/verein/children/" + (isNew ? "new" : person!.Id), ctx.T("verein.admin.err.guardian"), error: true);

            // An id of 0 creates a record, and the returned id is used by the later saves. A new
            // child is always stored active; an existing one is active unless "former" is ticked.
            var childId = await store.SaveChildAsync(person?.Id ?? 0, first, last,
                V.CleanDate(ctx.Request.F("born")), PostedRoles(ctx),
                V.CleanDate(ctx.Request.F("joined")), isNew || !V.Checked(ctx.Request.F("former")),
                V.Clip(ctx.Request.F("note"), 2000), guardians, ct);
            // The born date is passed here as well, and the other three detail values are empty
            // strings.
            await store.SaveDetailsAsync(childId, V.CleanDate(ctx.Request.F("born")), "", "", "", PostedFields(ctx), ct);
            await store.SetPassiveAsync(childId, PostedPassive(ctx), ct);
            return PluginResult.Redirect("/admin/p/verein/children/" + childId,
                isNew ? ctx.T("verein.admin.childAdded", first) : ctx.T("verein.admin.saved"));
        }

        // The "eltern" query value preselects that adult as guardian and fills in their last name;
        // a value that doesn't parse gives 0, which matches no adult.
        var guardianId = long.TryParse(ctx.Request.Q("eltern"), out var preset) ? preset : 0;
        var byId = adults.ToDictionary(a => a.Id);
        // Guardian ids with no matching adult resolve to an empty name and are skipped.
        var sel = person is not null
            ? person.Guardians.Select(g => byId.GetValueOrDefault(g)?.Name ?? "").Where(n => n.Length > 0)
            : adults.Where(a => a.Id == guardianId).Select(a => a.Name);

        var form = Ui.Form(
            Ui.Heading(ctx.T("verein.admin.badge.child"), 3),
            Ui.Grid(240,
                Ui.Input("first", ctx.T("verein.admin.f.first"), person?.First ?? "", UiInputType.Text) with { Required = true },
                Ui.Input("last", ctx.T("verein.admin.f.last"), person?.Last ?? (adults.FirstOrDefault(a => a.Id == guardianId)?.Last ?? ""))),
            Ui.Grid(240,
                Ui.Input("born", ctx.T("verein.admin.f.born"), person?.Born ?? "", UiInputType.Date),
                Ui.Input("joined", ctx.T("verein.admin.col.joined"), person?.Joined ?? "", UiInputType.Date)),
            Ui.Heading(ctx.T("verein.admin.child.belongsTo"), 3),
            adults.Count == 0
                ? Ui.Alert(ctx.T("verein.admin.child.noAdults"), UiTone.Warning)
                : Ui.Tags("guardians", ctx.T("verein.admin.child.guardians"),
                      string.Join(", ", sel),
                      adults.Where(a => a.Active).Select(a => a.Name).OrderBy(n => n)) with
                  { Help = ctx.T("verein.admin.child.guardiansHelp") },
            Ui.Heading(ctx.T("verein.admin.inClub"), 3),
            MembershipField(ctx, person),
            RolesField(ctx, person?.Roles ?? [roles[^1]]),
            FieldInputs(ctx, person),
            Ui.TextArea("note", ctx.T("verein.admin.f.note"), person?.Note ?? "", 3),
            person is null ? null : FormerBox(ctx, person),
            Ui.FormActions(
                Ui.Submit(isNew ? ctx.T("verein.admin.add") : ctx.T("verein.admin.save")),
                Ui.Button(ctx.T("verein.admin.back"), "/admin/p/verein/members?tab=kinder", UiButtonKind.Secondary)));

        // A new child gets only the form, because the photo and remove cards need a stored id.
        if (isNew) return Page(Ui.Card(form), ctx.T("verein.admin.members.addChild"));

        // The heading shows the age in years only when a born date exists and Age returns a value;
        // otherwise it shows the no-birthday text.
        return Page(Ui.Stack(
            Ui.PageHead(ctx.T("verein.admin.badge.child") + " · " +
                (person!.Born.Length > 0 ? Age(person.Born) is { } y ? ctx.T("verein.admin.years", y) : ctx.T("verein.admin.child.noBirthday") : ctx.T("verein.admin.child.noBirthday")), person.Name),
            Ui.Columns(new[] { Ui.Card(form) as UiNode },
                new UiNode[]
                {
                    PhotoCard(ctx, person),
                    Ui.Card(ctx.T("verein.admin.remove"),
                        Act(ctx.T("verein.admin.removeFromClub"), "remove", null, UiButtonKind.Danger, ctx.T("verein.admin.child.removeConfirm", person.Name), "ti-trash")),
                }))
            , person.Name);
    }
}
