/*
 * Handles the admin page for a single meeting, both creating and editing. It loads the meeting
 * from VereinStore, or treats the id "new" as create mode. On POST it picks one branch: the
 * invite, minutes and delete actions, or saving the meeting fields when no other branch applies.
 * Every branch ends in a redirect back to a page. On GET it builds one shared form from the stored
 * meeting, from an agenda template or from defaults. In edit mode it adds the minutes editor, the
 * invitation status, a replies table and a delete card.
 */
namespace NorreRo.Plugin.Verein;

public static partial class VereinAdmin
{
    /// <summary>
    /// Each request gets its own VereinStore. An unknown id returns NotFound before any POST
    /// handling, so the actions below only ever run against an existing meeting.
    /// </summary>
    public static async Task<PluginResult> MeetingAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new VereinStore(ctx.Data);
        var isNew = ctx.Request.R("id") == "new";
        var m = isNew ? null : await store.MeetingAsync(Id(ctx), ct);
        if (!isNew && m == null) return PluginResult.NotFound();
        // The board list is passed to VereinStore.Audience in three places: the invitation mail,
        // the minutes mail and the replies table.
        var board = VereinSettings.BoardList(ctx);

        // The branches are checked in order: invite, minutes, delete. Each one needs m != null, so
        // a POST on the "new" page always falls through to the save branch.
        if (ctx.Request.IsPost)
        {
            // Recipients are resolved fresh from the current people list, so people added after
            // the meeting was created are included. The third argument to Redirect is true only
            // when failed is above zero.
            if (m != null && ctx.Request.Action == "invite")
            {
                var (sent, failed) = await VereinMail.SendAsync(ctx, "verein.meeting",
                    VereinStore.Audience(await store.PeopleAsync(ct), m.Audience, board),
                    MeetingValuesFor(ctx, m), ct);
                // invited_at is stamped after sending, whatever the counts were. Sending again
                // overwrites it, and the edit page then shows the button as "invite again".
                await store.Meetings.UpdateAsync(m.Id,
                    new Dictionary<string, object?> { ["invited_at"] = DateTime.UtcNow }, ct);
                return PluginResult.Redirect($"/admin/p/verein/meetings/{m.Id}",
                    ctx.T("verein.admin.invitationX", Sent(ctx, sent, failed)), failed > 0);
            }
            if (m != null && ctx.Request.Action == "minutes")
            {
                // Only the exact value "final" publishes. Any other or missing value saves the
                // minutes as a draft.
                var publish = ctx.Request.F("minutes_status") == "final";
                // The status changes only from planned to held, and only when publishing. For
                // example, planned plus final gives held, while cancelled plus final stays
                // cancelled and a draft never touches the status.
                await store.Meetings.UpdateAsync(m.Id, new Dictionary<string, object?>
                {
                    ["minutes"] = V.Clip(ctx.Request.F("minutes"), 60000),
                    ["minutes_status"] = publish ? "final" : "draft",
                    ["status"] = m.Status == "planned" && publish ? "held" : m.Status
                }, ct);
                var done = publish ? ctx.T("verein.admin.minutes.publishedNotice") : ctx.T("verein.admin.minutes.draftNotice");
                // m.MinutesStatus still holds the value from before the update. So mail goes out
                // only on the first switch to final, and only if the notify checkbox was ticked.
                // Saving minutes that are already final sends nothing.
                if (publish && m.MinutesStatus != "final" && V.Checked(ctx.Request.F("notify")))
                {
                    var (sent, failed) = await VereinMail.SendAsync(ctx, "verein.minutes",
                        VereinStore.Audience(await store.PeopleAsync(ct), m.Audience, board),
                        MeetingValuesFor(ctx, m), ct);
                    done += " " + Sent(ctx, sent, failed);
                }
                return PluginResult.Redirect($"/admin/p/verein/meetings/{m.Id}", done, false);
            }
            if (m != null && ctx.Request.Action == "delete")
            {
                // Replies are deleted before the meeting itself. This order leaves no rsvp rows
                // pointing at a meeting id that no longer exists.
                await store.Rsvps.DeleteWhereAsync(DataQuery.Everything.Eq("meeting_id", m.Id), ct);
                await store.Meetings.DeleteAsync(m.Id, ct);
                return PluginResult.Redirect("/admin/p/verein/meetings", ctx.T("verein.admin.meeting.deleted"), false);
            }
            // The title must still be at least 3 characters after V.Clip, and starts must be
            // non-empty after V.CleanDate. On failure the redirect's GET rebuilds the form from
            // stored data, so the rejected input is not shown again.
            var title = V.Clip(ctx.Request.F("title"), 160);
            var starts = V.CleanDate(ctx.Request.F("starts"));
            if (title.Length < 3 || starts.Length == 0)
                return PluginResult.Redirect($"/admin/p/verein/meetings/{(isNew ? "new" : m!.Id)}",
                    ctx.T("verein.admin.err.titleAndDate"), true);
            // Each choice field is checked against its allowed values. An unknown kind becomes the
            // first meeting kind, an unknown audience "board", and any status other than held or
            // cancelled becomes planned.
            var values = new Dictionary<string, object?>
            {
                ["title"] = title,
                ["kind"] = MeetingKinds.Contains(ctx.Request.F("kind")) ? ctx.Request.F("kind") : MeetingKinds[0],
                ["starts"] = starts,
                ["place"] = V.Clip(ctx.Request.F("place"), 200),
                ["agenda"] = V.Clip(ctx.Request.F("agenda"), 20000),
                ["audience"] = AudienceOptions(ctx).Any(o => o.Value == ctx.Request.F("audience"))
                    ? ctx.Request.F("audience") : "board",
                ["status"] = ctx.Request.F("status") is "held" or "cancelled" ? ctx.Request.F("status") : "planned"
            };
            // Only a new meeting gets a created stamp, empty minutes and draft minutes status.
            if (isNew)
            {
                values["created"] = DateTime.UtcNow;
                values["minutes"] = "";
                values["minutes_status"] = "draft";
                var id = await store.Meetings.InsertAsync(values, ct);
                return PluginResult.Redirect($"/admin/p/verein/meetings/{id}", ctx.T("verein.admin.meeting.created"), false);
            }
            // An update writes only the fields in values. Minutes, minutes_status and invited_at
            // are left as they were, so editing the details never resets them.
            await store.Meetings.UpdateAsync(m!.Id, values, ct);
            return PluginResult.Redirect($"/admin/p/verein/meetings/{m.Id}", ctx.T("verein.admin.saved"), false);
        }

        var templates = await store.TemplatesAsync("agenda", ct);
        // A vorlage value that is not a valid long gives no template. The template only fills
        // title and agenda where m is null, which means create mode.
        var template = long.TryParse(ctx.Request.Q("vorlage"), out var tpl) ? await store.TemplateAsync(tpl, ct) : null;

        // The form's submit button sends no action, so posting it always reaches the save branch.
        // Fields take the meeting's value first, then the template's, then a fixed default.
        var form = Ui.Form(
            Ui.Input("title", ctx.T("verein.admin.col.title"), m?.Title ?? (template == null ? "" : V.Fill(template.Title, ctx))),
            Ui.Grid(220,
                Ui.Select("kind", ctx.T("verein.admin.col.kind"), m?.Kind ?? MeetingKinds[0],
                    MeetingKinds.Select(k => MeetingKindOption(ctx, k)).ToArray()),
                Ui.Input("starts", ctx.T("verein.admin.f.starts"), m?.Starts ?? "", UiInputType.DateTime),
                Ui.Input("place", ctx.T("verein.admin.f.place"), m?.Place ?? "")),
            Ui.Grid(220,
                Ui.Select("audience", ctx.T("verein.admin.f.invited"), m?.Audience ?? "board",
                    AudienceOptions(ctx)),
                Ui.Select("status", ctx.T("verein.admin.col.status"), m?.Status ?? "planned",
                    Ui.Option("planned", ctx.T("verein.admin.mstatus.planned")),
                    Ui.Option("held", ctx.T("verein.admin.mstatus.held")),
                    Ui.Option("cancelled", ctx.T("verein.admin.mstatus.cancelled")))),
            Ui.TextArea("agenda", ctx.T("verein.admin.f.agenda"),
                m?.Agenda ?? (template == null ? "" : V.Fill(template.Body, ctx)), 10),
            Ui.FormActions(
                Ui.Submit(isNew ? ctx.T("verein.admin.create") : ctx.T("verein.admin.save")),
                Ui.Button(ctx.T("verein.admin.back"), "/admin/p/verein/meetings", UiButtonKind.Secondary)));

        // In create mode a second card lists the agenda templates. Each link reloads this page
        // with vorlage set to that template's id.
        if (isNew) return Page(Ui.Stack(Ui.Columns(
            [Ui.Card(form)],
            [Ui.Card(ctx.T("verein.admin.agendaFromTpl"),
                templates.Count != 0
                    ? Ui.Stack(templates.Select(t =>
                        TemplateButton(t, template, "/admin/p/verein/meetings/new")).ToArray())
                    : Ui.Muted(ctx.T("verein.admin.tpl.none")))])), ctx.T("verein.admin.meetings.new"));

        var rsvps = await store.RsvpsAsync(m!.Id, ct);
        var people = await store.PeopleAsync(ct);
        var audience = VereinStore.Audience(people, m.Audience, board).ToList();
        var minutes = m.Minutes;
        // Empty stored minutes are prefilled from the first "minutes" template, filled with the
        // meeting's values. The prefill is only shown in the editor and is stored only when saved;
        // the help note marks this case.
        if (minutes.Length == 0)
        {
            var first = (await store.TemplatesAsync("minutes", ct)).FirstOrDefault();
            if (first != null) minutes = V.Fill(first.Body, ctx, MeetingValues(ctx, m));
        }
        // The notify checkbox disappears once the minutes are final, matching the first-publish
        // rule above. The invite action appears only while the status is planned, and its confirm
        // text includes the audience count.
        return Page(Ui.Stack(Ui.Columns(
            [
                Ui.Card(ctx.T("verein.admin.col.meeting"), form),
                Ui.Card(ctx.T("verein.admin.col.minutes"),
                    Ui.Form(
                        Ui.TextArea("minutes", ctx.T("verein.admin.text"), minutes, 18) with
                            { Help = m.Minutes.Length == 0 ? ctx.T("verein.admin.minutes.prefilled") : null },
                        Ui.Select("minutes_status", ctx.T("verein.admin.visibility"),
                            m.MinutesStatus == "final" ? "final" : "draft",
                            Ui.Option("draft", ctx.T("verein.admin.minutes.optDraft")),
                            Ui.Option("final", ctx.T("verein.admin.minutes.optFinal"))),
                        m.MinutesStatus == "final" ? null
                            : Ui.Checkbox("notify", ctx.T("verein.admin.minutes.notify"), true),
                        Ui.FormActions(Ui.Submit(ctx.T("verein.admin.minutes.save"), UiButtonKind.Primary, "action", "minutes"))))
            ],
            [
                Ui.Card(ctx.T("verein.admin.file.invitation"), Ui.KeyValue(
                        (ctx.T("verein.admin.f.invited"), audience.Count + " (" + AudienceLabel(ctx, m.Audience) + ")"),
                        (ctx.T("verein.admin.sentLabel"), m.InvitedAt == null ? ctx.T("verein.admin.notYet") : V.Stamp(ctx, m.InvitedAt))),
                    m.Status != "planned" ? null : Act(m.InvitedAt == null
                        ? ctx.T("verein.admin.meeting.invite") : ctx.T("verein.admin.invite.again"),
                        "invite", confirm: ctx.T("verein.admin.meeting.inviteConfirm", audience.Count), icon: "ti-mail"),
                    Ui.Inline(
                        Ui.Button(ctx.T("verein.admin.meeting.invitePdf"), $"/admin/p/verein/meetings/{m.Id}/pdf", UiButtonKind.Secondary, "ti-printer", true),
                        Ui.Button(ctx.T("verein.admin.meeting.minutesPdf"), $"/admin/p/verein/meetings/{m.Id}/pdf?teil=protokoll", UiButtonKind.Secondary, "ti-printer", true))),
                Ui.Card(ctx.T("verein.admin.col.replies"),
                    Ui.Table([Ui.Column(ctx.T("verein.admin.col.name")), Ui.Column(ctx.T("verein.admin.col.answer"))],
                        // Replies from people no longer in the audience are never listed.
                        audience.OrderBy(p => p.Last).Select(p => RsvpRow(ctx, rsvps, p)),
                        emptyText: ctx.T("verein.admin.meeting.nobodyInvited"))),
                Ui.Card(ctx.T("verein.admin.delete"), Act(ctx.T("verein.admin.meeting.delete"),
                    "delete", null, UiButtonKind.Danger, ctx.T("verein.admin.meeting.deleteConfirm"), "ti-trash"))
            ])), m.Title);
    }
}
