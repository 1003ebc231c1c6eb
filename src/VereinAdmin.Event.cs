/*
 * One handler serves the admin page for a single event, both to show it and to save it. It loads
 * the event unless the id is "new", and a missing event ends as not found before any POST is
 * looked at. A POST is routed by its action: delete, ask for replies, record one member's reply,
 * or else save the form fields; every branch ends in a redirect. A GET builds a two-column form
 * and adds a replies card, a poster card and a delete card only where they apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin.Data;

namespace NorreRo.Plugin.Verein;

public static partial class VereinAdmin
{
    /// <summary>
    /// Termine verwalten — Treff, Vereinsabend, Hauptversammlung. Der Fokus
    /// liegt auf dem <i>Ablauf</i>: Punkte mit Uhrzeit, dazu Treffpunkt und
    /// Anreise.
    /// </summary>
    /// <param name="ctx">Kontext des Seitenmoduls.</param><param name="ct">Signalisiert den Abbruch.</param>
    public static async Task<PluginResult> EventAsync(
        IPluginContext ctx,
        CancellationToken ct)
    {
        // All reads and writes below go through this one store, which is built over the plugin's
        // data for this request.
        VereinStore store = new VereinStore(ctx.Data);
        // Create mode leaves current null, so later code uses current! only on paths where
        // creating is false.
        bool creating = ctx.Request.R("id") == "new";

        // An unknown id is rejected here, so the delete, ask and setreply branches can rely on
        // current being set whenever creating is false.
        Event? current = creating ? null : await store.EventAsync(Id(ctx), ct);
        if (!creating && current is null)
        {
            return PluginResult.NotFound();
        }

        if (ctx.Request.IsPost)
        {
            if (current is not null && ctx.Request.Action == "delete")
            {
                // Zuerst die Rückmeldungen: sie hängen an diesem Termin
                // und würden sonst stehenbleiben.
                await store.Replies.DeleteWhereAsync(DataQuery.Everything.Eq("event_id", current.Id), ct);
                // The redirect goes to the list and not to the event, because the event page no
                // longer exists after this step.
                await store.Events.DeleteAsync(current.Id, ct);
                return PluginResult.Redirect("/admin/p/verein/events", ctx.T("verein.admin.ev.deleted"));
            }

            if (current is not null && ctx.Request.Action == "ask")
            {
                // Asking is refused while replies are not open for today's date; the user is sent
                // back with an error, nothing is sent and asked_at stays unchanged.
                if (!current.ReplyOpen(V.Today))
                {
                    return PluginResult.Redirect(
                        "/admin/p/verein/events/" + current.Id,
                        ctx.T("verein.admin.ev.askNotOpen"),
                        error: true);
                }

                (int sent, int failed) = await SendAskAsync(ctx, store, current, ct);
                // asked_at is stamped in UTC after sending even when some messages failed, so it
                // records the attempt and not full delivery.
                await store.Events.UpdateAsync(
                    current.Id,
                    new Dictionary<string, object?> { ["asked_at"] = DateTime.UtcNow },
                    ct);
                // The result is shown as an error as soon as one message fails: with 12 sent and 1
                // failed, the message carries both counts and error is true.
                return PluginResult.Redirect(
                    "/admin/p/verein/events/" + current.Id,
                    ctx.T("verein.admin.ev.askX", Sent(ctx, sent, failed)),
                    error: failed > 0);
            }

            // Rückmeldung im Namen eines Mitglieds (Telefon, Zettel, Aushang).
            if (current is not null
                && ctx.Request.Action == "setreply"
                && long.TryParse(ctx.Request.F("member"), out long who)
                && ctx.Request.F("answer") is "yes" or "no" or "maybe" or "")
            {
                // An empty answer removes this member's reply to this event, because the delete
                // filters on both event_id and member_id; replies from other members stay.
                if (ctx.Request.F("answer") == "")
                {
                    await store.Replies.DeleteWhereAsync(
                        DataQuery.Everything.Eq("event_id", current.Id).Eq("member_id", who), ct);
                }
                else
                {
                    // The member's earlier reply is looked up so that its note carries over into
                    // the new answer; without it, an answer set by the board would overwrite the
                    // member's own note with an empty one.
                    EventReply? old = (await store.RepliesAsync(current.Id, ct))
                        .FirstOrDefault(r => r.MemberId == who);
                    await store.SetReplyAsync(
                        current.Id,
                        who,
                        ctx.Request.F("answer"),
                        old is null ? "" : VereinStore.NoteOf(old),
                        0,
                        ct);
                }

                return PluginResult.Redirect("/admin/p/verein/events/" + current.Id, ctx.T("verein.admin.ev.replySet"));
            }

            // A title needs at least two characters after clipping to 160, and a start is
            // required; otherwise the user is sent back to the same form, "new" or the event's id,
            // with an error.
            string title = V.Clip(ctx.Request.F("title"), 160);
            string starts = V.CleanDate(ctx.Request.F("starts"));
            if (title.Length < 2 || starts.Length == 0)
            {
                return PluginResult.Redirect(
                    "/admin/p/verein/events/" + (creating ? "new" : current!.Id.ToString()),
                    ctx.T("verein.admin.err.titleAndStart"),
                    true);
            }

            // Nur eine Adresse rein, auf die die eigene Website
            // tatsächlich verweisen darf: `https` oder ein interner
            // Pfad. Die Seite druckt den Wert in ein href, und das CMS
            // kennt kein URL-Schema, das es blockieren könnte, also
            // liefe eine javascript:-URL sonst ins Ziel.
            string link = V.Clip(ctx.Request.F("link"), 500);
            if (link.Length > 0 && !link.StartsWith("https://", StringComparison.Ordinal)
                && (!link.StartsWith('/') || link.StartsWith("//", StringComparison.Ordinal)))
            {
                link = "";
            }

            // Insert and update share one dictionary, and every column is written on each save, so
            // an unchecked box stores false and an empty field clears the stored value.
            var values = new Dictionary<string, object?>
            {
                ["title"] = title,
                ["kind"] = V.Clip(ctx.Request.F("kind"), 60),
                ["starts"] = starts,
                ["ends"] = VereinEvents.EndAfter(V.CleanDate(ctx.Request.F("ends")), starts),
                ["place"] = V.Clip(ctx.Request.F("place"), 200),
                ["description"] = V.Clip(ctx.Request.F("description"), 2000),
                ["public"] = V.Checked(ctx.Request.F("public")),
                ["link"] = link,
                ["cancelled"] = V.Checked(ctx.Request.F("cancelled")),
                // Der Status kennt nur die beiden Formen, die der
                // Vorstand tatsächlich meint: Entwurf oder frei
                // zugänglich.
                ["draft"] = ctx.Request.F("status") == "draft",
                ["meeting"] = V.Clip(ctx.Request.F("meeting"), 500),
                ["parking"] = V.Clip(ctx.Request.F("parking"), 1000),
                ["notes"] = V.Clip(ctx.Request.F("notes"), 3000),
                ["schedule"] = ReadPlan(ctx),
                ["ask"] = V.Checked(ctx.Request.F("ask")),
                ["ask_required"] = V.Checked(ctx.Request.F("ask_required")),
                ["ask_due"] = V.CleanDate(ctx.Request.F("ask_due")),
                // Nur ein Wert aus der Liste: der vom Browser angebotene
                // Zugriff läßt sich umgehen, und `VereinStore.Asked` wählt genau das,
                // was er benennt.
                ["ask_audience"] = AudienceOptions(ctx)
                    .Any(o => o.Value == ctx.Request.F("ask_audience"))
                        ? ctx.Request.F("ask_audience") : "all",
            };
            // The draft hint is appended to the success message when the event was saved as a
            // draft, and is empty for a published event.
            string noteLive = ctx.Request.F("status") == "draft" ? " " + ctx.T("verein.admin.ev.stillDraft") : "";
            if (creating)
            {
                // The creation time is set only on insert, so later updates keep the original
                // value.
                values["created"] = DateTime.UtcNow;
                long newId = await store.Events.InsertAsync(values, ct);
                return PluginResult.Redirect("/admin/p/verein/events/" + newId, ctx.T("verein.admin.ev.created") + noteLive);
            }

            // current is not null here, because create mode returned above and a missing event was
            // rejected at the top.
            await store.Events.UpdateAsync(current!.Id, values, ct);
            return PluginResult.Redirect("/admin/p/verein/events/" + current.Id, ctx.T("verein.admin.saved") + noteLive);
        }

        // The field names in this form match the keys read on POST. The schedule rows use their
        // index, written in invariant culture, as the row key.
        UiNode[] columns =
        [
            Ui.Card(ctx.T("verein.admin.col.event"),
                Ui.Input("title", ctx.T("verein.admin.col.title"), current?.Title ?? "") with
                {
                    Placeholder = ctx.T("verein.admin.ev.titlePh"),
                },
                Ui.Grid(220,
                    Ui.Input("kind", ctx.T("verein.admin.col.kind"), current?.Kind ?? "") with
                    {
                        Placeholder = ctx.T("verein.admin.ev.kindPh"),
                    },
                    Ui.Input("place", ctx.T("verein.admin.f.place"), current?.Place ?? "")),
                Ui.Grid(220,
                    Ui.Input("starts", ctx.T("verein.admin.f.starts"), current?.Starts ?? "", UiInputType.DateTime),
                    Ui.Input("ends", ctx.T("verein.admin.ev.ends"), current?.Ends ?? "", UiInputType.DateTime)),
                Ui.TextArea("description", ctx.T("verein.admin.ev.description"), current?.Description ?? "", 3),
                Ui.Input("link", ctx.T("verein.admin.ev.link"), current?.Link ?? "") with
                {
                    Help = ctx.T("verein.admin.ev.linkHelp"),
                }),
            Ui.Card(ctx.T("verein.admin.ev.planning"),
                Ui.RowEditor("plan", ctx.T("verein.admin.ev.schedule"),
                    [
                        Ui.RowColumn("time", ctx.T("verein.admin.ev.time"), placeholder: "13:00", width: "110px"),
                        Ui.RowColumn("what", ctx.T("verein.admin.ev.what"), placeholder: ctx.T("verein.admin.ev.whatPh")),
                    ],
                    (current?.Steps ?? [])
                    .Select((s, i) => Ui.RowValue(
                        i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        s.Time,
                        s.What)),
                    ctx.T("verein.admin.ev.step")),
                Ui.Input("meeting", ctx.T("verein.admin.ev.meetingPoint"), current?.Meeting ?? "") with
                {
                    Placeholder = ctx.T("verein.admin.ev.meetingPointPh"),
                },
                Ui.TextArea("parking", ctx.T("verein.admin.ev.parking"), current?.Parking ?? "", 3),
                Ui.TextArea("notes", ctx.T("verein.admin.ev.notes"), current?.Notes ?? "", 3) with
                {
                    Placeholder = ctx.T("verein.admin.ev.notesPh"),
                }),
            Ui.FormActions(
                Ui.Submit(creating ? ctx.T("verein.admin.create") : ctx.T("verein.admin.save")),
                Ui.Button(ctx.T("verein.admin.back"), "/admin/p/verein/events", variant: UiButtonKind.Secondary)),
        ];

        // For a new event the status starts as draft and the public box starts checked. The ask
        // box falls back to the askDefault setting, and the audience falls back to "all" when the
        // stored value is empty, which is the same fallback the POST branch applies.
        UiNode[] side =
        [
            Ui.Card(ctx.T("verein.admin.col.status"),
                Ui.Select("status", ctx.T("verein.admin.ev.state"),
                    creating || current!.Draft ? "draft" : "published",
                    Ui.Option("draft", ctx.T("verein.admin.minutes.optDraft")),
                    Ui.Option("published", ctx.T("verein.admin.ev.published"))),
                Ui.Checkbox("public", ctx.T("verein.admin.ev.publicBox"), current?.Public ?? true),
                // Nicht wegzustreichen: Wer die Zeile ohne diese
                // Wahl speichert, hebt „storniert" erneut auf.
                Ui.Checkbox("cancelled", ctx.T("verein.admin.ev.cancelledBox"), current?.Cancelled ?? false)),
            Ui.Card(ctx.T("verein.admin.ev.ask"),
                Ui.Checkbox("ask", ctx.T("verein.admin.ev.askBox"), current?.Ask ?? ctx.Settings.GetBool("askDefault")),
                Ui.Checkbox("ask_required", ctx.T("verein.admin.ev.askRequired"), current?.AskRequired ?? false),
                Ui.Select("ask_audience", ctx.T("verein.admin.ev.askWho"),
                        current?.AskAudience is { Length: > 0 } targeted ? targeted : "all",
                        AudienceOptions(ctx)) with
                {
                    Help = ctx.T("verein.admin.ev.askWhoHelp"),
                },
                Ui.Input("ask_due", ctx.T("verein.admin.ev.askDue"), current?.AskDue ?? "", UiInputType.Date)),
        ];

        // Both columns sit inside one form, so a single submit posts the main and the side fields
        // together, and the POST save path reads them all at once.
        var form = Ui.Form(
            Ui.Columns(columns, side));

        // The stack receives null in place of the sections that do not apply. The header shows
        // only for an existing event, the replies card only when asking is on, and the poster card
        // only for an existing event that is published. The poster link adds vorlage=plakat and
        // the event id to the export URL. The delete button carries the action name "delete",
        // which the POST branch above handles by removing the replies and then the event.
        return Page(
            Ui.Stack(
                creating ? null : Ui.PageHead(
                    V.When(ctx, current!.Starts, true) + (current.Draft ? " · " + ctx.T("verein.admin.minutes.draft") : ""),
                    current.Title),
                form,
                current?.Ask == true
                    ? await RepliesCardAsync(ctx, store, current, ct)
                    : null,
                // Zum Abschluß: Der Termin ist geplant, die nächste
                // Handlung ist, ihn zu bewerben — und dafür gibt es
                // das Plakat.
                creating || current!.Draft ? null
                    : Ui.Card(ctx.T("verein.admin.ev.share"),
                        Ui.Button(ctx.T("verein.admin.ev.asInstagram"),
                            VereinExport.Url("instagram") + "&vorlage=plakat&event=" + current!.Id,
                            variant: UiButtonKind.Secondary, icon: "ti-brand-instagram")),
                creating ? null
                    : Ui.Card(ctx.T("verein.admin.delete"),
                        Act(ctx.T("verein.admin.ev.delete"), "delete", kind: UiButtonKind.Danger,
                            confirm: ctx.T("verein.admin.ev.deleteConfirm"), icon: "ti-trash"))),
            creating ? ctx.T("verein.admin.ev.new") : current!.Title);
    }
}
