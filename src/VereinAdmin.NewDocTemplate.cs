/*
 * Serves two admin pages of the club plugin. NewDocAsync shows a document form on GET, optionally
 * prefilled from a stored template chosen by the vorlage query value. On POST it validates the
 * fields, stores an optional attachment, inserts the document and can mail the chosen audience.
 * TemplateAsync shows, creates, updates or deletes one template, switching to create mode when the
 * route id is the literal "new". Every POST ends in a redirect with a flash message whose last
 * argument is true for the error cases; those send the user back to an empty form, so typed values
 * are lost.
 */
namespace NorreRo.Plugin.Verein;

public static partial class VereinAdmin
{
    // ------------------------------------------------------------------
    // Dokumente & Versand
    // ------------------------------------------------------------------

    /// <summary>Dokument verfassen: Vorlage holen, ausfüllen, verschicken.</summary>
    public static async Task<PluginResult> NewDocAsync(IPluginContext ctx, CancellationToken ct, VereinStore store)
    {
        // Any non-POST request only renders the form; everything after this block handles a
        // submission.
        if (!ctx.Request.IsPost)
        {
            {
                // Only templates of kind "document" are listed in the side card; agenda and
                // minutes templates are not offered here.
                var templates = await store.TemplatesAsync("document", ct);
                // A missing or non-numeric vorlage, or an id with no template, leaves every field
                // empty; otherwise the template's title and body go through V.Fill before being
                // used as initial values.
                var tpl = long.TryParse(ctx.Request.Q("vorlage"), out var tid) ? await store.TemplateAsync(tid, ct) : null;

                // The form is marked Upload so the attachment is sent, and each template button
                // links back to this page with its id as vorlage.
                return Page(
                    Ui.Columns([Ui.Card([Ui.Form(
                        Ui.Input("title", ctx.T("verein.admin.col.title"), tpl is null ? "" : V.Fill(tpl.Title, ctx)),
                        Ui.TextArea("body", ctx.T("verein.admin.text"), tpl is null ? "" : V.Fill(tpl.Body, ctx), rows: 14) with { Help = ctx.T("verein.admin.paragraphHelp") },
                        Ui.Grid(220,
                            Ui.Select("kind", ctx.T("verein.admin.doc.whatToDo"), "confirm",
                                Ui.Option("confirm", ctx.T("verein.admin.doc.kindConfirm")),
                                Ui.Option("sign", ctx.T("verein.admin.doc.kindSign")),
                                Ui.Option("read", ctx.T("verein.admin.doc.kindRead"))),
                            Ui.Select("audience", ctx.T("verein.admin.forWhom"), "all", AudienceOptions(ctx)),
                            Ui.Input("due", ctx.T("verein.admin.f.dueOptional"), "", UiInputType.Date)),
                        Ui.File("file", ctx.T("verein.admin.f.attach")),
                        Ui.Checkbox("notify", ctx.T("verein.admin.f.notifyAll"), true),
                        Ui.FormActions(Ui.Submit(ctx.T("verein.admin.doc.publish")), Ui.Button(ctx.T("verein.admin.cancel"), "/admin/p/verein/docs", UiButtonKind.Secondary))) with { Upload = true }])],
                     [Ui.Card(ctx.T("verein.admin.tpl.use"), templates.Count == 0 ? Ui.Muted(ctx.T("verein.admin.tpl.none")) : Ui.Stack([.. templates.Select(t => TemplateButton(t, tpl, "/admin/p/verein/docs/new"))]), Ui.Link(ctx.T("verein.admin.tpl.edit"), "/admin/p/verein/templates"))]),
                    ctx.T("verein.admin.docs.new"));
            }
        }

        // Both texts are clipped before any check, so the minimum title length below applies to
        // the clipped title.
        var title = V.Clip(ctx.Request.F("title"), 160);
        var body  = V.Clip(ctx.Request.F("body"), 30000);

        // Kind is whitelisted: anything other than sign or read, including an empty value, becomes
        // confirm; "upload", for example, is stored as confirm.
        var kind = ctx.Request.F("kind") is "sign" or "read" ? ctx.Request.F("kind") : "confirm";
        // The audience must equal the value of one of the options the form offered; any other
        // value falls back to all.
        var audience = AudienceOptions(ctx).Any(o => o.Value == ctx.Request.F("audience"))
            ? ctx.Request.F("audience") : "all";

        if (title.Length < 3)
            return PluginResult.Redirect("/admin/p/verein/docs/new", ctx.T("verein.admin.err.title"), true);

        var file = ctx.Request.File("file");
        var path = ""; var name = ""; var type = "";

        // The attachment is optional; without one, path, name and type stay empty and no file
        // columns are written.
        if (file is { Length: > 0 })
        {
            var ext = V.AllowedExt(file.FileName);
            // An empty extension from V.AllowedExt means the file type is refused.
            if (ext.Length == 0)   return PluginResult.Redirect("/admin/p/verein/docs/new", ctx.T("verein.admin.err.fileType"), true);
            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes, so a file one byte larger is
            // refused.
            if (file.Length > 25 * 1024 * 1024) return PluginResult.Redirect("/admin/p/verein/docs/new", ctx.T("verein.admin.err.file25"), true);

            // The stored path is d/ plus a fresh 32-hex-digit GUID plus the checked extension, so
            // the uploaded file name never enters the path; the cleaned original name is kept
            // separately in file_name.
            path = $"d/{Guid.NewGuid():N}{ext}";
            name = V.SafeName(file.FileName);
            type = V.Types[ext];

            using var input = file.OpenRead();
            // The file is written before the document row exists.
            await ctx.Files.SaveAsync(path, input, ct);
        }

        // The due date goes through V.CleanDate, and the current user's name is stored with the
        // document.
        var id = await store.InsertDocAsync(title, body, kind, audience,
            V.CleanDate(ctx.Request.F("due")), ctx.User.Name, ct);

        // File columns are set in a second write on the new id, and only when a file was saved.
        if (path.Length > 0)
            await store.Docs.UpdateAsync(id, new Dictionary<string, object?> { ["file"] = path, ["file_name"] = name, ["file_type"] = type }, ct);

        // The row is read back, so the mail below uses the stored Audience, Title, Kind and Due.
        var doc = await store.DocAsync(id, ct);
        var message = ctx.T("verein.admin.doc.published");

        if (V.Checked(ctx.Request.F("notify")))
        {
            // Recipients are all people filtered by the document's audience, with the board list
            // from the settings passed in for that filtering.
            var people = VereinStore.Audience(await store.PeopleAsync(ct), doc!.Audience, VereinSettings.BoardList(ctx));
            var (sent, failed) = await VereinMail.SendAsync(ctx, "verein.document", people,
                DocValuesFor(ctx, doc), ct);

            // Sent turns the sent and failed counts into text appended to the success message.
            message += " " + Sent(ctx, sent, failed);
        }

        ctx.Log($"Dokument #{id} „{title}“ angelegt von {ctx.User.Name}");

        return PluginResult.Redirect($"/admin/p/verein/docs/{id}", message, false);
    }

    /// <summary>Vorlagen pflegen: Name, Art, Betreff und Text.</summary>
    public static async Task<PluginResult> TemplateAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Unlike NewDocAsync, which receives its store, this method builds one from ctx.Data.
        var store = new VereinStore(ctx.Data);
        // Only the route id "new" selects create mode; any other id goes through Id(ctx) and must
        // match an existing template, or the result is 404.
        var isNew = ctx.Request.R("id") == "new";
        var current = isNew ? null : await store.TemplateAsync(Id(ctx), ct);

        if (!isNew && current is null)
            return PluginResult.NotFound();

        if (ctx.Request.IsPost)
        {
            // Deletion applies only to an existing template; a delete action posted on the new
            // page falls through and is handled as a create.
            if (current is not null && ctx.Request.Action == "delete")
            {
                await store.Templates.DeleteAsync(current.Id, ct);

                return PluginResult.Redirect("/admin/p/verein/templates", ctx.T("verein.admin.tpl.deleted"), false);
            }

            var name = V.Clip(ctx.Request.F("name"), 120);
            // A name under 2 characters after clipping redirects back to the same page, either new
            // or the template's id.
            if (name.Length < 2)
                return PluginResult.Redirect($"/admin/p/verein/templates/{(isNew ? "new" : current!.Id.ToString())}", ctx.T("verein.admin.err.name"), true);

            // Only agenda and minutes are kept as kinds; every other value becomes document.
            var kind = ctx.Request.F("kind") is "agenda" or "minutes" ? ctx.Request.F("kind") : "document";

            var values = new Dictionary<string, object?>
            {
                ["name"]  = name,
                ["kind"]  = kind,
                ["title"] = V.Clip(ctx.Request.F("title"), 160),
                ["body"]  = V.Clip(ctx.Request.F("body"), 30000),
            };

            if (isNew)
            {
                // Created is set only on insert, so updates leave the original timestamp
                // untouched.
                values["created"] = DateTime.UtcNow;

                var id = await store.Templates.InsertAsync(values, ct);

                return PluginResult.Redirect($"/admin/p/verein/templates/{id}", ctx.T("verein.admin.tpl.created"), false);
            }

            await store.Templates.UpdateAsync(current!.Id, values, ct);

            return PluginResult.Redirect($"/admin/p/verein/templates/{current.Id}", ctx.T("verein.admin.saved"), false);
        }

        {
            var form = Ui.Form(
                Ui.Grid(220,
                    Ui.Input("name", ctx.T("verein.admin.tpl.name"), current?.Name ?? ""),
                    Ui.Select("kind", ctx.T("verein.admin.col.for"), current?.Kind ?? "document",
                        Ui.Option("document", ctx.T("verein.admin.col.doc")),
                        Ui.Option("agenda", ctx.T("verein.admin.tpl.agendaMeeting")),
                        Ui.Option("minutes", ctx.T("verein.admin.col.minutes")))),
                Ui.Input("title", ctx.T("verein.admin.tpl.title"), current?.Title ?? ""),
                Ui.TextArea("body", ctx.T("verein.admin.text"), current?.Body ?? "", rows: 18) with { Help = ctx.T("verein.admin.tpl.placeholders") },
                Ui.FormActions(
                    Ui.Submit(isNew ? ctx.T("verein.admin.create") : ctx.T("verein.admin.save")),
                    Ui.Button(ctx.T("verein.admin.back"), "/admin/p/verein/templates", UiButtonKind.Secondary)));
            // The delete card, with its confirmation text, appears only for an existing template,
            // and a new one takes its page title from the tpl.new text instead of a name.
            return Page(
                Ui.Stack([
                    Ui.Card([form]),
                    isNew ? null : Ui.Card(ctx.T("verein.admin.delete"), Act(ctx.T("verein.admin.tpl.delete"), "delete", null, UiButtonKind.Danger, ctx.T("verein.admin.tpl.deleteConfirm"), "ti-trash"))]),
                isNew ? ctx.T("verein.admin.tpl.new") : current!.Name);
        }
    }
}
