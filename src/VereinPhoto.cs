/*
 * Member photos and the directory card. SaveAsync checks an uploaded picture (JPG, PNG or WebP,
 * at most 8 MB, content matching the extension), stores it in ctx.Files under a fresh name, writes
 * that name into the people column photo and deletes the previous file; RemoveAsync undoes it and
 * ServeAsync streams the stored file. Avatar renders the round picture, or the initials when there
 * is no photo. Card renders one collapsible details element per person: the summary holds the
 * avatar, name, roles, passive marker and the call and mail icon buttons, and the expandable body
 * holds the phone links, a mail link and the Details line. What Details reveals is decided by the
 * caller's seeAddress, seeBirthday and board flags.
 */
namespace NorreRo.Plugin.Verein;

/// <summary>Profilbilder der Mitglieder und die Karte im Mitgliederverzeichnis.</summary>
public static class VereinPhoto
{
    /// <summary>Größte erlaubte Bilddatei (verein.photo.tooBig: höchstens 8 MB).</summary>
    private const long MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Rundes Bild, ohne Foto die Initialen. The markup starts with <c>&lt;span class="vm-avatar</c>,
    /// which the profile page replaces to hook in its preview. The "v" parameter is the start of the
    /// stored file name, so a new photo gets a new address.
    /// </summary>
    public static string Avatar(Person p, string url, string initials, int size)
    {
        var style = $" style=\"width:{size}px;height:{size}px;font-size:{size * 2 / 5}px\"";
        if (p.Photo.Length == 0)
            return "<span class=\"vm-avatar\"" + style + " aria-hidden=\"true\">" + V.H(initials) + "</span>";
        var v = Path.GetFileNameWithoutExtension(p.Photo);
        return "<span class=\"vm-avatar has-photo\"" + style + "><img src=\"" + V.H(url + "?v=" + v[..Math.Min(8, v.Length)])
            + "\" alt=\"\" loading=\"lazy\"></span>";
    }

    /// <summary>Klappbarer Steckbrief mit Schnellaktionen (Anrufen/E-Mail).</summary>
    public static string Card(Person p, string url, string initials, IPluginContext ctx, IReadOnlyList<VereinSettings.Field> fields,
        bool seeAddress, bool seeBirthday, bool board)
    {
        // Mail buttons and links appear only for a non-empty address for which
        // VereinMail.IsParked returns false.
        bool canMail = p.Email.Length > 0 && !VereinMail.IsParked(p.Email);
        // Phone may hold several numbers separated by " · " or ";". Entries are trimmed and
        // empty ones dropped, only the first feeds the quick call button, and no number at all
        // yields an empty string.
        var firstPhone = p.Phone.Split(new[] { " · ", ";" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "";
        // The body collects every phone link, a plain mail link and the detail line; if all of
        // them are empty, the div below is left out.
        var more = VereinPublic.PhoneLinks(p.Phone) + (canMail ? "<a href=\"mailto:" + V.H(p.Email) + "\">" + V.Mail(p.Email) + "</a>" : "") + Details(p, ctx, fields, seeAddress, seeBirthday, board);
        return "<details class=\"vm-person\"><summary>" + VereinPhoto.Avatar(p, url,
               initials, 40) + "<span class=\"vm-person-main\"><strong>" + V.H(p.Name) + "</strong><small>"
               + V.H(string.Join(", ", p.Roles))
               + (p.Passive ? " · " + V.H(ctx.T("verein.pub.passive")) : "")
               + "</small></span><span class=\"vm-person-acts\">" + (firstPhone.Length > 0 ? "<a class=\"vm-icon-btn\" href=\"tel:" + V.H(new string(firstPhone.Where(c =>
        {
            // The tel: href keeps only digits and plus signs, so "+49 (0)30 123" becomes
            // "+49030123", while the title still shows the number as entered.
            if (!char.IsDigit(c))
                return c == '+';
            return true;
        }).ToArray())) + "\" title=\"" + V.H(ctx.T("verein.pub.callTitle", firstPhone)) + "\" aria-label=\"" + V.H(ctx.T("verein.pub.callLabel", p.Name)) + "\">" +
               "<i class=\"ti ti-phone\" aria-hidden=\"true\"></i></a>" : "") + (canMail ? "<a class=\"vm-icon-btn\" href=\"mailto:" + V.H(p.Email) + "\" title=\"" + V.H(ctx.T("verein.pub.mailTitle", p.Email)) + "\" aria-label=\"" + V.H(ctx.T("verein.pub.mailLabel", p.Name)) + "\"><i class=\"ti ti-mail\" aria-hidden=\"true\"></i></a>" : "") +
               "</span></summary>" + (more.Length > 0 ? "<div class=\"vm-person-more\">" + more + "</div>" : "") + "</details>";
    }

    /// <summary>Adresse / Geburtstag / freigegebene Zusatzfelder (unter dem Kontaktkopf).</summary>
    private static string Details(Person p, IPluginContext ctx, IReadOnlyList<VereinSettings.Field> fields, bool seeAddress, bool seeBirthday, bool board)
    {
        var parts = new List<string>();
        if (seeAddress && p.Address.Length > 0)
            parts.Add(V.H(p.Address));
        if (seeBirthday && p.Born.Length > 0)
            parts.Add(V.H(ctx.T("verein.pub.bornShort", V.Date(ctx, p.Born))));
        foreach (VereinSettings.Field field in fields)
        {
            // Fields not marked ForAll are shown only when the viewer is on the board.
            if (board || field.ForAll)
            {
                string? value;
                // Values are looked up by the field's label, and missing or empty values are
                // skipped.
                if (p.Extra.TryGetValue(field.Label, out value) && value.Length > 0)
                    parts.Add(V.H(field.Label) + " " + V.H(value));
            }
        }
        // When nothing may be shown, the empty string lets Card drop the body.
        if (parts.Count != 0)
            return "<small>" + string.Join(" · ", parts) + "</small>";
        return "";
    }

    /// <summary>
    /// Speichert ein neues Profilbild. Null when saved, else the message to show. The stored name
    /// is a fresh GUID (32 characters before the extension, the admin page takes the first 8 as
    /// a cache key); the old file is deleted after the people row points at the new one.
    /// </summary>
    public static async Task<string?> SaveAsync(IPluginContext ctx, VereinStore store, Person p, IPluginUpload? file, CancellationToken ct)
    {
        if (file is null || file.Length == 0) return ctx.T("verein.photo.choose");
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp")) return ctx.T("verein.photo.type");
        if (file.Length > MaxBytes) return ctx.T("verein.photo.tooBig");
        using var ms = new MemoryStream();
        using (var s = file.OpenRead()) await s.CopyToAsync(ms, ct);
        if (!V.LooksLike(ext, ms.ToArray())) return ctx.T("verein.photo.type");
        var name = "p/" + Guid.NewGuid().ToString("N") + ext;
        ms.Position = 0;
        await ctx.Files.SaveAsync(name, ms, ct);
        await store.People.UpdateAsync(p.Id, new Dictionary<string, object?> { [VereinStore.Photo] = name }, ct);
        if (p.Photo.Length > 0) await ctx.Files.DeleteAsync(p.Photo, ct);
        return null;
    }

    /// <summary>Entfernt das Profilbild: Spalte leeren, Datei löschen.</summary>
    public static async Task RemoveAsync(IPluginContext ctx, VereinStore store, Person p, CancellationToken ct)
    {
        await store.People.UpdateAsync(p.Id, new Dictionary<string, object?> { [VereinStore.Photo] = "" }, ct);
        if (p.Photo.Length > 0) await ctx.Files.DeleteAsync(p.Photo, ct);
    }

    /// <summary>
    /// Das gespeicherte Bild, inline mit seinem Typ; NotFound when the file is gone. Callers have
    /// checked access and that a photo is set.
    /// </summary>
    public static Task<PluginResult> ServeAsync(IPluginContext ctx, Person p, CancellationToken ct) =>
        VereinPublic.ServeAsync(ctx, p.Photo, p.Name + Path.GetExtension(p.Photo), "", ct);
}
