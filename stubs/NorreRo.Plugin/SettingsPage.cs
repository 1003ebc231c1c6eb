/*
 * Stand-in for the CMS host: replaces the host's generated settings page of a plugin
 * (/admin/p/{plugin}/_settings). GET shows one plain field per declared setting (grouped, with the
 * translated label and help); POST saves the posted values into settings.json and redirects back
 * with a flash message.
 */
using System.Text;

namespace NorreRo.Plugin;

public sealed partial class PluginHost
{
    private HostResponse SettingsPage(HostContext ctx)
    {
        var self = $"/admin/p/{PluginId}/_settings";
        var en = ctx.Language == "en";
        if (ctx.Req.IsPost)
        {
            var values = new Dictionary<string, string>();
            foreach (var s in Settings.Specs)
            {
                if (s.Kind == SettingKind.Bool)
                    values[s.Key] = ctx.Req.Form.GetValueOrDefault(s.Key)?.Trim().ToLowerInvariant() is "1" or "true" or "on" ? "1" : "0";
                else if (ctx.Req.Form.TryGetValue(s.Key, out var v))
                    values[s.Key] = v.Replace("\r\n", "\n").Replace('\r', '\n');
            }
            Settings.Save(values);
            Log($"Einstellungen gespeichert ({values.Count} Werte).");
            ctx.Session.Flash = (en ? "Settings saved." : "Einstellungen gespeichert.", false);
            return Redirect(self);
        }

        var html = new StringBuilder("<form method=\"post\" class=\"ui-form\" action=\"").Append(self).Append("\">").Append(ctx.Antiforgery);
        string? group = null;
        foreach (var s in Settings.Specs)
        {
            if (s.Group != group)
            {
                group = s.Group;
                if (group is not null) html.Append("<h2>").Append(E(ctx.T(group))).Append("</h2>");
            }
            var value = Settings.Get(s.Key) ?? "";
            var id = "s_" + s.Key;
            var help = s.Help is null ? "" : ctx.T(s.Help);
            html.Append("<div class=\"ui-field\">");
            if (s.Kind == SettingKind.Bool)
            {
                html.Append($"<label><input type=\"checkbox\" name=\"{E(s.Key)}\" value=\"1\"{(Settings.GetBool(s.Key) ? " checked" : "")}> {E(ctx.T(s.LabelKey))}</label>");
            }
            else
            {
                html.Append($"<label class=\"ui-label\" for=\"{E(id)}\">{E(ctx.T(s.LabelKey))}</label>");
                if (s.Options is { Count: > 0 } options)
                {
                    html.Append($"<select id=\"{E(id)}\" name=\"{E(s.Key)}\">");
                    foreach (var o in options)
                        html.Append($"<option value=\"{E(o.Value)}\"{(o.Value == value ? " selected" : "")}>{E(ctx.T(o.LabelKey))}</option>");
                    html.Append("</select>");
                }
                else if (s.Kind is SettingKind.Lines or SettingKind.FlaggedLines)
                {
                    var hint = s.Placeholder is null ? "" : $" placeholder=\"{E(ctx.T(s.Placeholder))}\"";
                    html.Append($"<textarea id=\"{E(id)}\" name=\"{E(s.Key)}\" rows=\"6\"{hint}>{E(value)}</textarea>");
                    if (s.Kind == SettingKind.FlaggedLines)
                    {
                        var flag = s.FlagLabel is null ? (en ? "the tick" : "das Häkchen") : "„" + ctx.T(s.FlagLabel) + "“";
                        var line = en ? $"One entry per line; a line \"Name|1\" sets {flag}." : $"Ein Eintrag je Zeile; eine Zeile „Name|1“ setzt {flag}.";
                        help = help.Length > 0 ? help + " " + line : line;
                    }
                }
                else
                {
                    var type = s.Kind switch { SettingKind.Number => "number", SettingKind.Color => "color", _ => "text" };
                    html.Append($"<input id=\"{E(id)}\" type=\"{type}\" name=\"{E(s.Key)}\" value=\"{E(value)}\">");
                }
            }
            if (help.Length > 0) html.Append("<small class=\"ui-help\">").Append(E(help)).Append("</small>");
            html.Append("</div>");
        }
        html.Append("<p><button type=\"submit\" class=\"ui-button ui-primary\">").Append(en ? "Save" : "Speichern").Append("</button></p></form>");
        var section = rec.Sections.FirstOrDefault(x => x.Links.Any(l => l.Path == "_settings"));
        return HostResponse.Html(AdminFrame(ctx, section, "_settings", en ? "Settings" : "Einstellungen", html.ToString()));
    }
}
