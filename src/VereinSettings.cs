/*
 * The club's own settings: Declare registers them on the host's settings page in four groups
 * (general, roles and fields, member area, photos and material), with the verein.set.* texts. Some
 * keys are read directly elsewhere (askDefault, replyTo, eventsTitle, loginIntro, directoryForAll,
 * birthdayForAll, addressForAll, uploadApproval), so their names must stay as they are. The readers
 * below turn the stored values into what the rest of the plugin works with: the club's name, the
 * role list and the board roles among it, the own member fields, a text setting shown to visitors,
 * the two-factor rule and the largest upload. Roles and fields are stored one a line, a ticked line
 * as "name|1".
 */
using System.Globalization;

namespace NorreRo.Plugin.Verein;

/// <summary>Declares and reads the club's settings; stateless, every read asks ctx.Settings again.</summary>
public static class VereinSettings
{
    /// <summary>
    /// Shipped roles: three board functions and, last, the plain member role. The last role is the
    /// one a new member or child gets, so the list must never be empty.
    /// </summary>
    private const string DefaultRoles = "Vorsitz|1\nKasse|1\nSchriftführung|1\nMitglied";

    /// <summary>German default of the events heading; Shown translates it while it is untouched.</summary>
    private const string DefaultEventsTitle = "Kommende Termine";

    /// <summary>German default of the sign-in text, the German wording of verein.set.loginIntroDefault.</summary>
    private const string DefaultLoginIntro =
        "Hier geht es zum internen Bereich unseres Vereins. Die Zugangsdaten bekommst du vom Vorstand.";

    /// <summary>Largest upload in MB when nothing usable is set.</summary>
    private const int DefaultMaxUpload = 20;

    /// <summary>A custom member field: Label is the key in Person.Extra; without ForAll only the board sees it.
    /// Options are preset values for the member-list filter; no setting holds them, so they are empty.</summary>
    public sealed record Field(string Label, bool ForAll, IReadOnlyList<string> Options);

    /// <summary>
    /// Registers the settings group by group; the group is set on the first setting of each group,
    /// as the other Declare methods do, and on every Add.
    /// </summary>
    public static void Declare(ISettingsBuilder s)
    {
        const string general = "verein.set.groupGeneral", roles = "verein.set.groupRoles",
            area = "verein.set.groupArea", uploads = "verein.set.groupUploads";

        s.Add(new SettingSpec("clubName", "verein.set.clubName", SettingKind.Text)
            { Group = general, Help = "verein.set.clubNameHelp" })
         .Add(new SettingSpec("replyTo", "verein.set.replyTo", SettingKind.Text)
            { Group = general, Help = "verein.set.replyToHelp" })
         .Add(new SettingSpec("eventsTitle", "verein.set.eventsTitle", SettingKind.Text)
            { Group = general, Default = DefaultEventsTitle, Help = "verein.set.eventsTitleHelp" })
         .Add(new SettingSpec("askDefault", "verein.set.askDefault", SettingKind.Bool)
            { Group = general, Help = "verein.set.askDefaultHelp" });

        s.Add(new SettingSpec("roles", "verein.set.roles", SettingKind.FlaggedLines)
            {
                Group = roles, Default = DefaultRoles, Help = "verein.set.rolesHelp",
                AddLabel = "verein.set.role", FlagLabel = "verein.set.board", Placeholder = "verein.set.rolePlaceholder",
            })
         .Add(new SettingSpec("fields", "verein.set.fields", SettingKind.FlaggedLines)
            {
                Group = roles, Help = "verein.set.fieldsHelp",
                AddLabel = "verein.set.field", FlagLabel = "verein.set.fieldAll", Placeholder = "verein.set.fieldPlaceholder",
            });

        s.Add(new SettingSpec("directoryForAll", "verein.set.directoryForAll", SettingKind.Bool)
            { Group = area, Help = "verein.set.directoryForAllHelp" })
         .Add(new SettingSpec("birthdayForAll", "verein.set.birthdayForAll", SettingKind.Bool)
            { Group = area, Help = "verein.set.birthdayForAllHelp" })
         .Add(new SettingSpec("addressForAll", "verein.set.addressForAll", SettingKind.Bool)
            { Group = area, Help = "verein.set.addressForAllHelp" })
         .Text("loginIntro", "verein.set.loginIntro", DefaultLoginIntro, null, true)
         .Choice("twoFactor", "verein.set.twoFactor", "optional", [
            new("optional", "verein.set.twoFactorOptional"),
            new("board", "verein.set.twoFactorBoard"),
            new("all", "verein.set.twoFactorAll")], "verein.set.twoFactorHelp");

        s.Add(new SettingSpec("uploadApproval", "verein.set.uploadApproval", SettingKind.Bool)
            { Group = uploads, Help = "verein.set.uploadApprovalHelp" })
         .Add(new SettingSpec("maxUpload", "verein.set.maxUpload", SettingKind.Number)
            { Group = uploads, Default = DefaultMaxUpload.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>The club's name: the clubName setting, trimmed; when empty, the host name of the site.</summary>
    public static string Club(IPluginContext ctx) =>
        ctx.Settings.Get("clubName")?.Trim() is { Length: > 0 } name ? name
            : Uri.TryCreate(ctx.Site.Origin, UriKind.Absolute, out var u) ? u.Host : "";

    /// <summary>
    /// The lines of a FlaggedLines value as (text, ticked): "name|1" is ticked, "name" or "name|0"
    /// is not. Texts are trimmed and passed through <paramref name="clean"/> if given; blank ones
    /// are dropped, and a repeated text (ignoring case) keeps its first line.
    /// </summary>
    private static List<(string Text, bool Flag)> Flagged(string? stored, Func<string, string>? clean = null)
    {
        var list = new List<(string Text, bool Flag)>();
        foreach (var line in (stored ?? "").Replace("\r", "").Split('\n'))
        {
            int bar = line.LastIndexOf('|');
            var text = (bar < 0 ? line : line[..bar]).Trim();
            if (clean is not null) text = clean(text);
            var flag = bar >= 0 && line[(bar + 1)..].Trim() == "1";
            if (text.Length > 0 && !list.Any(x => string.Equals(x.Text, text, StringComparison.OrdinalIgnoreCase)))
                list.Add((text, flag));
        }
        return list;
    }

    /// <summary>
    /// The configured roles with their board tick, cleaned as the role writers clean a posted role
    /// (a "," would split the stored role list, so it becomes "/"; at most 60 characters). When
    /// nothing usable is stored, the shipped roles apply, so the list is never empty.
    /// </summary>
    private static List<(string Text, bool Flag)> Roles(IPluginContext ctx)
    {
        var list = Flagged(ctx.Settings.Get("roles"), r => V.Clip(r.Replace(',', '/'), 60));
        return list.Count > 0 ? list : Flagged(DefaultRoles);
    }

    /// <summary>All role names in the configured order; never empty, the last one is the default role of a new member.</summary>
    public static IReadOnlyList<string> RoleList(IPluginContext ctx) => Roles(ctx).Select(r => r.Text).ToList();

    /// <summary>The roles ticked as board, in the configured order (which ranks the board in the directory).</summary>
    public static IReadOnlyList<string> BoardList(IPluginContext ctx) => Roles(ctx).Where(r => r.Flag).Select(r => r.Text).ToList();

    /// <summary>The custom member fields in the configured order; their position names the inputs, labels are unique ignoring case.</summary>
    public static IReadOnlyList<Field> Fields(IPluginContext ctx) =>
        Flagged(ctx.Settings.Get("fields")).Select(f => new Field(f.Text, f.Flag, [])).ToList();

    /// <summary>
    /// A text setting as visitors see it: the stored text, trimmed. While it is unset or still the
    /// shipped German default, the translation of <paramref name="textKey"/> is shown instead, so
    /// English pages get English. A text cleared on purpose stays "", and callers fall back or hide it.
    /// </summary>
    public static string Shown(IPluginContext ctx, string key, string germanDefault, string textKey)
    {
        var stored = ctx.Settings.Get(key);
        if (stored is null) return ctx.T(textKey);
        var v = stored.Trim();
        return v == germanDefault.Trim() ? ctx.T(textKey) : v;
    }

    /// <summary>Whether two-factor sign-in is required: "all" for everyone, "board" for board members only, otherwise not.</summary>
    public static bool TwoFactorRequired(IPluginContext ctx, bool board) =>
        (ctx.Settings.Get("twoFactor") ?? "").Trim() switch
        {
            "all" => true,
            "board" => board,
            _ => false,
        };

    /// <summary>The largest upload in bytes: maxUpload in MB (20 when unset, unreadable or not positive) × 1 048 576.</summary>
    public static long MaxBytes(IPluginContext ctx)
    {
        var raw = (ctx.Settings.Get("maxUpload") ?? "").Trim();
        double mb = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : DefaultMaxUpload;
        return (long)(mb * 1048576);
    }
}
