/*
 * Members' file area, member directory and member photos, each of which first passes GateAsync and
 * stops with its result when it blocks. FilesAsync handles POST actions before it renders: approve
 * or delete of one upload, then multi-file upload, each ending in a redirect or JSON reply on
 * success. Upload rows live in VereinStore and the stored bytes in ctx.Files. FileAsync and
 * PhotoAsync serve single items only after the same visibility rules the lists use, answering
 * NotFound otherwise. Board membership (who.Board) and settings flags widen what members may see
 * or do.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;
using NorreRo.Plugin.Abstractions.Identity;
using NorreRo.Plugin.Abstractions.Person;

namespace NorreRo.Plugin.Verein;

public static partial class VereinPublic
{
    /// <summary>Öffentliche Dateien: Bilder sehen (aufs Handy), Material laden.</summary>
    private static async Task<PluginResult> FilesAsync(IPluginContext ctx, CancellationToken ct)
    {
        // GateAsync yields the signed-in member and board flag; a non-null block ends the request
        // with that result.
        var (who, block) = await GateAsync(ctx, ct);
        if (block != null) return block;
        var store = new VereinStore(ctx.Data);
        // Draft events are dropped once here, so upload matching, event titles and the event chips
        // only ever see published events.
        var events = (await store.EventsAsync(ct)).Where(e => !e.Draft).ToList();

        // Holds a validation message so that a failed non-AJAX upload falls through and re-renders
        // the page with the error.
        string? error = null;
        // Runs only when the posted id parses and names an existing upload; otherwise the request
        // continues as a normal page view.
        if (ctx.Request.IsPost && ctx.Request.Action is "delete" or "approve"
            && long.TryParse(ctx.Request.F("id"), out var oneId)
            && await store.UploadAsync(oneId, ct) is { } one)
        {
            // Approval is board-only; a non-board approve request is ignored and just renders the
            // page.
            if (ctx.Request.Action == "approve" && who.Board)
            {
                await store.Uploads.UpdateAsync(one.Id, new Dictionary<string, object?> { ["approved"] = true }, ct);
                // Keeps the material tab open after approving material, since the page otherwise
                // defaults to photos.
                return PluginResult.Redirect(Base + "/dateien?ok=freigegeben" + (one.Kind == "material" ? "&art=material" : ""));
            }
            // Owners may delete their own uploads and the board any upload, the same rule that
            // decides whether DeleteButton is shown.
            if (ctx.Request.Action == "delete" && (one.MemberId == who.Person.MemberId || who.Board))
            {
                // The stored file is removed before the upload row.
                await ctx.Files.DeleteAsync(one.File, ct);
                await store.Uploads.DeleteAsync(one.Id, ct);
                return PluginResult.Redirect(Base + "/dateien?ok=geloescht");
            }
        }

        if (ctx.Request.IsPost && ctx.Request.Action == "upload")
        {
            var ajax = ctx.Request.F("ajax") == "1";
            // Takes at most 40 non-empty parts from the "file" field; further parts are ignored.
            var files = ctx.Request.Files.Where(f => f.Field == "file" && f.Length > 0).Take(40).ToList();
            // Any kind other than "material" is treated as a photo, so photo checks apply by
            // default.
            var kind = ctx.Request.F("kind") == "material" ? "material" : "photo";
            var title = V.Clip(ctx.Request.F("title"), 120);
            var chosenEvent = ctx.Request.F("event");
            var max = VereinSettings.MaxBytes(ctx);
            // Board uploads never wait for approval, even when the uploadApproval setting is on.
            var needsApproval = ctx.Settings.GetBool("uploadApproval") && !who.Board;
            if (files.Count == 0) error = ctx.T("verein.pub.err.noFile");
            else
            {
                // The first failing file stops the loop; files before it are already saved and
                // inserted, so a batch can be partly stored.
                foreach (var f in files)
                {
                    var ext = V.AllowedExt(f.FileName);
                    // Checks run from cheapest to costliest: extension, photo-only image types,
                    // size limit, then content.
                    if (ext.Length == 0) { error = ctx.T("verein.pub.err.type", f.FileName); break; }
                    if (kind == "photo" && !V.IsImage(ext)) { error = ctx.T("verein.pub.err.notImage", f.FileName); break; }
                    if (f.Length > max) { error = ctx.T("verein.pub.err.tooBig", f.FileName, V.Size(ctx, max)); break; }
                    // Datei in den Speicher, dann prüfen
                    byte[] bytes;
                    using (var s = f.OpenRead())
                    using (var ms = new MemoryStream())
                    {
                        await s.CopyToAsync(ms, ct);
                        // The whole file is buffered so V.LooksLike can compare its bytes against
                        // the extension before anything is stored.
                        bytes = ms.ToArray();
                    }
                    if (!V.LooksLike(ext, bytes)) { error = ctx.T("verein.pub.err.broken", f.FileName, ext); break; }
                    // Aufnahmezeitpunkt: EXIF, sonst jetzt
                    var taken = ext is ".jpg" or ".jpeg" ? VereinExif.TakenAt(bytes) : "";
                    if (taken.Length == 0) taken = V.Local(DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
                    // "auto" or no choice lets EventForDay pick an event from the taken day; an
                    // explicit id counts only if it is a published event, else 0 means no event.
                    var eventId = chosenEvent == "auto" || chosenEvent.Length == 0
                        ? EventForDay(events, taken)
                        : long.TryParse(chosenEvent, out var ev) && events.Any(e => e.Id == ev) ? ev : 0;
                    // The stored name is a fresh GUID plus the checked extension, so client file
                    // names never reach storage paths; the sanitized original goes to file_name.
                    var name = "u/" + Guid.NewGuid().ToString("N") + ext;
                    using (var dest = new MemoryStream(bytes)) await ctx.Files.SaveAsync(name, dest, ct);
                    // A file is shared unless "private" was posted as 1, and it is approved at
                    // once unless needsApproval is set.
                    await store.Uploads.InsertAsync(new Dictionary<string, object?>
                    {
                        ["member_id"] = who.Person.MemberId, ["kind"] = kind,
                        ["title"] = title.Length > 0 ? title : Path.GetFileNameWithoutExtension(f.FileName),
                        ["file"] = name, ["file_name"] = V.SafeName(f.FileName),
                        ["file_type"] = V.Types[ext], ["size"] = bytes.LongLength,
                        ["shared"] = ctx.Request.F("private") != "1", ["created"] = DateTime.UtcNow,
                        ["approved"] = !needsApproval, ["event_id"] = eventId, ["taken"] = taken,
                    }, ct);
                }
                // AJAX-Anfrage: antworten, ohne neu zu laden
                if (ajax) return PluginResult.Json(new JsonObject { ["ok"] = error == null, ["error"] = error, ["pending"] = needsApproval });
                // A clean non-AJAX upload redirects, so a page reload does not repost the files.
                if (error == null) return PluginResult.Redirect(Base + "/dateien?ok=" + (needsApproval ? "upload-pruefung" : "upload"));
            }
            // Reached by AJAX requests only when no usable file was sent.
            if (ajax) return PluginResult.Json(new JsonObject { ["ok"] = false, ["error"] = error });
        }

        var all = await store.UploadsAsync(null, ct);
        // Lists are built from this filtered set; CanSee decides per upload from owner, sharing,
        // approval and board state.
        var visible = all.Where(u => CanSee(u, who.Person, who.Board)).ToList();
        var people = (await store.PeopleAsync(ct)).ToDictionary(p => p.MemberId, p => p.Name);
        // Event labels combine title and date, e.g. "Summer party (date)", and are reused for
        // chips, captions and the material table.
        var eventTitle = events.ToDictionary(e => e.Id, e => e.Title + " (" + V.Date(ctx, e.Starts) + ")");
        var filter = ctx.Request.Q("art") == "material" ? "material" : "photo";
        // An id that does not parse leaves onlyEvent at 0, which means no event filter.
        long.TryParse(ctx.Request.Q("termin"), out var onlyEvent);
        // The board's pending section draws on all uploads, not just the visible ones, so every
        // unapproved item shows there.
        var awaiting = who.Board ? all.Where(u => !u.Approved).ToList() : [];

        var sb = new StringBuilder(Notice(ctx));
        // Pending items get both approve and delete buttons.
        if (awaiting.Count > 0)
        {
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-hourglass\"></i> ").Append(V.H(ctx.T("verein.pub.pendingN", awaiting.Count))).Append("</h2><div class=\"vm-gallery\">");
            foreach (var u in awaiting)
                sb.Append("<figure>").Append(Thumb(u)).Append("<figcaption>").Append(V.H(people.TryGetValue(u.MemberId, out var uploader) ? uploader : "")).Append(" · ").Append(V.H(V.Date(ctx, u.Taken))).Append(ApproveButton(ctx, u.Id)).Append(DeleteButton(ctx, u.Id)).Append("</figcaption></figure>");
            sb.Append("</div></section>");
        }

        // Termine der letzten/kommenden Wochen fürs Dateien-Auswahlfeld.
        var recent = events.Where(e => string.CompareOrdinal(e.Day, V.Local(DateTime.UtcNow).AddDays(-120).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0
            && string.CompareOrdinal(e.Day, V.Local(DateTime.UtcNow).AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) <= 0)
            .OrderByDescending(e => e.Starts).ToList();
        sb.Append(await UploadHintAsync(ctx, store, who.Person, ct));
        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-upload\"></i> ").Append(V.H(ctx.T("verein.pub.upload"))).Append("</h2>");
        if (error != null) sb.Append(Err(error));
        // A termin query preselects that event in the upload panel; an unknown id passes null.
        sb.Append(VereinUpload.Panel(ctx, onlyEvent > 0 ? events.FirstOrDefault(e => e.Id == onlyEvent) : null, recent, who.Board, true));
        // Nach dem Senden bleiben die Dateien sichtbar (noch einer, noch einer): der Knopf dafür erscheint erst nach einer Sendung.
        sb.Append("<p class=\"vm-up-done\" hidden><a class=\"vm-btn ghost\" href=\"").Append(Base).Append("/dateien")
            .Append(onlyEvent > 0 ? "?termin=" + onlyEvent : "")
            .Append("\"><i class=\"ti ti-refresh\"></i> ").Append(V.H(ctx.T("verein.pub.reload"))).Append("</a></p></section>");

        sb.Append("<div class=\"vm-tabs\"><a href=\"").Append(Base).Append("/dateien\"").Append(filter == "photo" ? " class=\"on\"" : "").Append('>')
            .Append(V.H(ctx.T("verein.pub.photos"))).Append("</a><a href=\"").Append(Base).Append("/dateien?art=material\"").Append(filter == "material" ? " class=\"on\"" : "").Append('>')
            .Append(V.H(ctx.T("verein.pub.material"))).Append("</a></div>");

        // Items are sorted newest first by taken time, falling back to the created stamp, both
        // compared as strings.
        var items = visible.Where(u => u.Kind == filter && (onlyEvent == 0 || u.EventId == onlyEvent))
            .OrderByDescending(u => u.Taken.Length > 0 ? u.Taken : V.Stamp(u.Created)).ToList();
        // Termine, zu denen es hier Dateien gibt: kleine Auswahl darüber (nur die, die vorkommen).
        var perEvent = visible.Where(u => u.Kind == filter && u.EventId > 0 && eventTitle.ContainsKey(u.EventId))
            .Select(u => u.EventId).Distinct().ToList();
        if (perEvent.Count > 0)
        {
            // The "all" chip keeps the material tab and drops the event filter.
            sb.Append("<div class=\"vm-chips-row\"><a href=\"").Append(Base).Append("/dateien").Append(filter == "material" ? "?art=material" : "").Append("\"")
                .Append(onlyEvent == 0 ? " class=\"on\"" : "").Append('>').Append(V.H(ctx.T("verein.pub.all"))).Append("</a>");
            foreach (var id in perEvent)
                sb.Append("<a href=\"").Append(Base).Append("/dateien?termin=").Append(id).Append(filter == "material" ? "&art=material" : "").Append("\"")
                    .Append(id == onlyEvent ? " class=\"on\"" : "").Append('>').Append(V.H(eventTitle[id])).Append("</a>");
            sb.Append("</div>");
        }
        // An event filter that matches nothing also lands here with the empty message.
        if (items.Count == 0) sb.Append("<div class=\"vm-empty\">").Append(V.H(ctx.T("verein.pub.nothingYet"))).Append("</div>");
        else if (filter == "photo")
        {
            sb.Append("<div class=\"vm-gallery\">");
            foreach (var u in items)
            {
                sb.Append("<figure>").Append(Thumb(u)).Append("<figcaption>").Append(V.H(people.TryGetValue(u.MemberId, out var w) ? w : ""))
                    .Append(" · ").Append(V.H(u.Taken.Length > 0 ? V.Date(ctx, u.Taken) : V.Day(ctx, u.Created)));
                // An event link is shown only for events that still resolve to a published title.
                if (u.EventId > 0 && eventTitle.TryGetValue(u.EventId, out var et))
                    sb.Append(" · <a href=\"").Append(Base).Append("/termine/").Append(u.EventId).Append("\">").Append(V.H(et)).Append("</a>");
                if (!u.Shared) sb.Append(" · <span class=\"vm-badge\">").Append(V.H(ctx.T("verein.pub.private"))).Append("</span>");
                if (!u.Approved) sb.Append(" · <span class=\"vm-badge warn\">").Append(V.H(ctx.T("verein.pub.awaitingApproval"))).Append("</span>");
                // Delete buttons follow the same owner-or-board rule the POST handler enforces.
                if (u.MemberId == who.Person.MemberId || who.Board) sb.Append(DeleteButton(ctx, u.Id));
                sb.Append("</figcaption></figure>");
            }
            sb.Append("</div>");
        }
        else
        {
            sb.Append("<table class=\"vm-table vm-files\"><thead><tr>")
                .Append(string.Concat(new[] { "title", "by", "event", "size", "date" }.Select(c => "<th>" + V.H(ctx.T("verein.pub.col." + c)) + "</th>")))
                .Append("<th></th></tr></thead><tbody>");
            foreach (var u in items)
            {
                // Material rows link to /dateien/{id}, which FileAsync serves after rechecking
                // visibility.
                sb.Append("<tr><td><a href=\"").Append(Base).Append("/dateien/").Append(u.Id).Append("\"><i class=\"ti ti-file\"></i> ")
                    .Append(V.H(u.Title.Length > 0 ? u.Title : u.FileName)).Append("</a>")
                    .Append(u.Shared ? "" : " <span class=\"vm-badge\">" + V.H(ctx.T("verein.pub.private")) + "</span>")
                    .Append(u.Approved ? "" : " <span class=\"vm-badge warn\">" + V.H(ctx.T("verein.pub.awaitingApproval")) + "</span>").Append("</td>")
                    .Append("<td>").Append(V.H(people.TryGetValue(u.MemberId, out var uploader) ? uploader : "")).Append("</td>")
                    .Append("<td>").Append(V.H(eventTitle.TryGetValue(u.EventId, out var et) ? et : "–")).Append("</td>")
                    .Append("<td>").Append(V.H(V.Size(ctx, u.Size))).Append("</td>")
                    .Append("<td>").Append(V.H(V.Stamp(ctx, u.Created))).Append("</td>")
                    .Append("<td>").Append(u.MemberId == who.Person.MemberId || who.Board ? DeleteButton(ctx, u.Id) : "").Append("</td></tr>");
            }
            sb.Append("</tbody></table>");
        }
        return await ShellAsync(ctx, who, "files", ctx.T("verein.pub.files"), sb.ToString(), ct);
    }

    /// <summary>
    /// Posts back to the current page with the antiforgery token; FilesAsync reads action and id
    /// from these hidden fields, and the browser confirms first via data-confirm.
    /// </summary>
    private static string DeleteButton(IPluginContext ctx, long id) =>
        "<form method=\"post\" class=\"vm-inline\" data-confirm=\"" + V.H(ctx.T("verein.pub.deleteConfirm")) + "\">" + ctx.Antiforgery +
        "<input type=\"hidden\" name=\"action\" value=\"delete\"><input type=\"hidden\" name=\"id\" value=\"" + id + "\">" +
        "<button class=\"vm-link-btn\" type=\"submit\" title=\"" + V.H(ctx.T("verein.pub.delete")) + "\" aria-label=\"" + V.H(ctx.T("verein.pub.delete")) + "\"><i class=\"ti ti-trash\"></i></button></form>";

    /// <summary>
    /// Same form shape as DeleteButton but with action "approve" and no confirmation.
    /// </summary>
    private static string ApproveButton(IPluginContext ctx, long id) =>
        "<form method=\"post\" class=\"vm-inline\">" + ctx.Antiforgery +
        "<input type=\"hidden\" name=\"action\" value=\"approve\"><input type=\"hidden\" name=\"id\" value=\"" + id + "\">" +
        "<button class=\"vm-btn small\" type=\"submit\"><i class=\"ti ti-check\"></i> " + V.H(ctx.T("verein.pub.approve")) + "</button></form>";

    /// <summary>Eine Datei aus der Vereinsliste (wenn sichtbar).</summary>
    private static async Task<PluginResult> FileAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, block) = await GateAsync(ctx, ct);
        if (block != null) return block;
        var u = await new VereinStore(ctx.Data).UploadAsync(Id(ctx), ct);
        // Missing and not-visible uploads both return NotFound, so the answer does not tell
        // whether the file exists.
        if (u == null || !CanSee(u, who.Person, who.Board)) return PluginResult.NotFound();
        return await ServeAsync(ctx, u.File, u.FileName, u.FileType, ct);
    }

    /// <summary>Die Mitgliederübersicht, mit Suchfeld und Fotos. Sind Kinder angelegt, eine zweite Liste.</summary>
    private static async Task<PluginResult> DirectoryAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, block) = await GateAsync(ctx, ct);
        if (block != null) return block;
        // The board list's order gives the rank used to sort the board section.
        var board = VereinSettings.BoardList(ctx);
        // Only active people appear anywhere in the directory, including as guardians of children.
        var all = (await new VereinStore(ctx.Data).PeopleAsync(ct)).Where(p => p.Active).ToList();
        var adults = all.Where(p => !p.Child).ToList();
        var children = all.Where(p => p.Child).ToList();
        // The board section is always shown; search, the full adult list and the children list
        // need board rights or directoryForAll.
        var showAll = who.Board || ctx.Settings.GetBool("directoryForAll");
        // Sorted by BoardRank, the board-list position of the first office the person holds.
        var boardMembers = adults.Where(p => p.Roles.Intersect(board, StringComparer.OrdinalIgnoreCase).Any())
            .OrderBy(p => BoardRank(p, board)).ToList();
        var fields = VereinSettings.Fields(ctx);
        // Address and birthday visibility are separate settings, both always on for the board.
        var seeAddress = who.Board || ctx.Settings.GetBool("addressForAll");
        var seeBirthday = who.Board || ctx.Settings.GetBool("birthdayForAll");
        string Card(Person p) => VereinPhoto.Card(p, $"{Base}/foto/{p.Id}", Initials(p), ctx, fields, seeAddress, seeBirthday, who.Board);

        var sb = new StringBuilder();
        // The inline script hides every .vm-person card whose text lacks the typed text, compared
        // in lower case; an empty query shows all again.
        if (showAll)
            sb.Append("<label class=\"vm-search\"><i class=\"ti ti-search\" aria-hidden=\"true\"></i><input type=\"search\" placeholder=\"")
              .Append(V.H(ctx.T("verein.pub.searchPlaceholder"))).Append("\" data-vm-filter=\".vm-person\" aria-label=\"")
              .Append(V.H(ctx.T("verein.pub.searchLabel"))).Append("\"></label>")
              .Append("<script>(function(){var i=document.querySelector('[data-vm-filter]');if(!i)return;i.addEventListener('input',function(){var q=i.value.trim().toLowerCase();document.querySelectorAll(i.getAttribute('data-vm-filter')).forEach(function(c){c.hidden=q.length>0&&c.textContent.toLowerCase().indexOf(q)<0;});});})();</script>");
        sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-star\"></i> ").Append(V.H(ctx.T("verein.pub.board"))).Append("</h2>");
        sb.Append(boardMembers.Count == 0 ? "<p class=\"vm-muted\">" + V.H(ctx.T("verein.pub.nobodyYet")) + "</p>" : "<div class=\"vm-people\">" + string.Concat(boardMembers.Select(Card)) + "</div>")
          .Append("</section>");
        if (showAll)
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-users\"></i> ").Append(V.H(ctx.T("verein.pub.allMembersN", adults.Count))).Append("</h2><div class=\"vm-people\">")
              .Append(string.Concat(adults.Select(Card))).Append("</div></section>");
        // Children render as compact rows with avatar, roles, optional birthday and their
        // guardians rather than full cards.
        if (showAll && children.Count > 0)
        {
            var byId = all.ToDictionary(p => p.Id);
            sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-mood-kid\"></i> ").Append(V.H(ctx.T("verein.pub.childrenN", children.Count))).Append("</h2><div class=\"vm-people\">");
            foreach (var c in children)
            {
                // Guardian ids are resolved through byId; guardians who are not active have no
                // entry and are left out of the list.
                sb.Append("<div class=\"vm-person\">").Append(VereinPhoto.Avatar(c, $"{Base}/foto/{c.Id}", Initials(c), 42))
                  .Append("<span><strong>").Append(V.H(c.Name)).Append("</strong><small>").Append(V.H(string.Join(", ", c.Roles)))
                  .Append(seeBirthday && c.Born.Length > 0 ? " · " + V.H(V.Date(ctx, c.Born)) : "").Append("</small>")
                  .Append("<small>").Append(V.H(ctx.T("verein.pub.belongsTo", string.Join(", ", c.Guardians.Select(g => byId.TryGetValue(g, out var p) ? p.Name : "").Where(n => n.Length > 0))))).Append("</small></span></div>");
            }
            sb.Append("</div></section>");
        }
        return await ShellAsync(ctx, who, "people", ctx.T("verein.pub.members"), sb.ToString(), ct);
    }

    private static async Task<PluginResult> PhotoAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (who, block) = await GateAsync(ctx, ct);
        if (block != null) return block;
        var p = await new VereinStore(ctx.Data).PersonAsync(Id(ctx), ct);
        // People without a stored photo answer NotFound before any permission check.
        if (p == null || p.Photo.Length == 0) return PluginResult.NotFound();
        var board = VereinSettings.BoardList(ctx);
        // Allowed for the board, the person themselves and their guardians; others only for active
        // people when directoryForAll is on or the person holds a board role.
        var allowed = who.Board || p.Id == who.Person.Id || p.Guardians.Contains(who.Person.Id) ||
            (p.Active && (ctx.Settings.GetBool("directoryForAll") || p.Roles.Any(r => board.Contains(r, StringComparer.OrdinalIgnoreCase))));
        // A denied request returns NotFound, matching the missing-photo case.
        return allowed ? await VereinPhoto.ServeAsync(ctx, p, ct) : PluginResult.NotFound();
    }

    /// <summary>In welchem Vorstands-Gremium eine Person sitzt (Reihenfolge auf der Seite).</summary>
    private static int BoardRank(Person p, IReadOnlyList<string> board)
    {
        // FindIndex walks the board list in order and returns the index of the first office
        // the person holds, or -1 if they hold none. For example, board [Vorsitz, Kasse] with
        // roles [kasse] gives 1, because the comparison ignores case.
        return board.ToList().FindIndex(r =>
        {
            return p.Roles.Contains(r, StringComparer.OrdinalIgnoreCase);
        });
    }

    /// <summary>Telefonnummern klickbar machen (tel:).</summary>
    internal static string PhoneLinks(string phone) =>
        string.Concat(phone.Split(new[] { " · ", ";" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => "<a href=\"tel:" + V.H(new string(n.Where(c => char.IsDigit(c) || c == '+').ToArray())) + "\">" + V.H(n) + "</a>"));

    /// <summary>Anfangsbuchstaben für eine Platzhalterkarte ohne Foto, aus Vor- und Nachnamen.</summary>
    private static string Initials(Person p)
    {
        // Takes the first letter of each non-empty name part, upper-cased: "anna" and "berg" give
        // "AB"; with no name parts it falls back to "?".
        var i = string.Concat(new[] { p.First, p.Last }.Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0])));
        return i.Length > 0 ? i : "?";
    }
}
