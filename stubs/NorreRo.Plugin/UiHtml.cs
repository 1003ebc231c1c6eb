/*
 * Stand-in for the CMS host's SDK: renders an admin UI tree (Ui.cs) as plain HTML, in place of the
 * host's own admin front end. Forms post back to the page they are on; every form carries the
 * antiforgery markup it is given. Text is HTML-encoded; simple ui-* class names, no external assets.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace NorreRo.Plugin;

/// <summary>Plain HTML renderer of a UI tree.</summary>
public static class UiHtml
{
    // Shows the rows of a table that match its search box and its filter select.
    private const string TableScript =
        "<script>function uiTable(el){var w=el.closest('.ui-table');" +
        "var s=w.querySelector('.ui-search'),f=w.querySelector('.ui-filter');" +
        "var q=s?s.value.toLowerCase():'',k=f?f.value:'';" +
        "w.querySelectorAll('tbody tr[data-search]').forEach(function(r){" +
        "r.hidden=!(r.dataset.search.indexOf(q)>=0&&(!k||r.dataset.filter.split('|').indexOf(k)>=0));});}</script>";

    /// <summary>The HTML of <paramref name="node"/>; <paramref name="antiforgery"/> is a ready hidden input (may be "").</summary>
    public static string Render(UiNode node, string antiforgery)
    {
        var sb = new StringBuilder();
        Write(sb, node, antiforgery);
        return sb.ToString();
    }

    internal static string E(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

    private static string Tone(UiTone t) => "ui-tone-" + t.ToString().ToLowerInvariant();

    private static string Kind(UiButtonKind k) => "ui-button ui-" + k.ToString().ToLowerInvariant();

    private static string Confirm(string? text) =>
        text is null ? "" : " onclick=\"" + E("return confirm(" + JsonSerializer.Serialize(text) + ")") + "\"";

    private static void All(StringBuilder sb, IEnumerable<UiNode?> nodes, string af)
    {
        foreach (var n in nodes)
            if (n != null) Write(sb, n, af);
    }

    private static void Write(StringBuilder sb, UiNode node, string af)
    {
        switch (node)
        {
            case UiText t:
                sb.Append("<span class=\"ui-text ").Append(Tone(t.Tone)).Append("\">").Append(E(t.Text)).Append("</span>");
                break;
            case UiEmpty t:
                sb.Append("<p class=\"ui-empty\">").Append(E(t.Text)).Append("</p>");
                break;
            case UiBadge b:
                sb.Append("<span class=\"ui-badge ").Append(Tone(b.Tone)).Append("\">").Append(E(b.Text)).Append("</span>");
                break;
            case UiRaw r:
                sb.Append(r.Html);
                break;
            case UiHeading h:
                var level = Math.Clamp(h.Level, 1, 6);
                sb.Append("<h").Append(level).Append('>').Append(E(h.Text)).Append("</h").Append(level).Append('>');
                break;
            case UiAlert a:
                sb.Append("<div class=\"ui-alert ").Append(Tone(a.Tone)).Append("\" role=\"alert\">").Append(E(a.Text)).Append("</div>");
                break;
            case UiLink l:
                sb.Append("<a href=\"").Append(E(l.Href)).Append('"')
                  .Append(l.NewTab ? " target=\"_blank\" rel=\"noopener\"" : "").Append('>').Append(E(l.Text)).Append("</a>");
                break;
            case UiImg i:
                sb.Append("<img class=\"ui-img\" src=\"").Append(E(i.Src)).Append("\" alt=\"").Append(E(i.Alt))
                  .Append("\" width=\"").Append(i.Size).Append("\" height=\"").Append(i.Size).Append("\" style=\"object-fit:cover\">");
                break;
            case UiKeyValue kv:
                sb.Append("<dl class=\"ui-kv\">");
                foreach (var (k, v) in kv.Pairs) sb.Append("<dt>").Append(E(k)).Append("</dt><dd>").Append(E(v)).Append("</dd>");
                sb.Append("</dl>");
                break;

            case UiButton b:
                sb.Append("<a class=\"").Append(Kind(b.Kind)).Append(b.Small ? " ui-small" : "").Append("\" href=\"")
                  .Append(E(b.Href)).Append("\">").Append(E(b.Label)).Append("</a>");
                break;
            case UiSubmit s:
                sb.Append("<button type=\"submit\" class=\"").Append(Kind(s.Kind)).Append(s.Small ? " ui-small" : "").Append('"');
                if (s.Name != null) sb.Append(" name=\"").Append(E(s.Name)).Append("\" value=\"").Append(E(s.Value)).Append('"');
                sb.Append(Confirm(s.Confirm)).Append('>').Append(E(s.Label)).Append("</button>");
                break;
            case UiAction a:
                sb.Append("<form method=\"post\" class=\"ui-action\">").Append(af);
                foreach (var (k, v) in a.Hidden) Hidden(sb, k, v);
                sb.Append("<button type=\"submit\" class=\"").Append(Kind(a.Kind)).Append('"').Append(Confirm(a.Confirm))
                  .Append('>').Append(E(a.Label)).Append("</button></form>");
                break;

            case UiGroup g:
                sb.Append("<div class=\"").Append(g.Css).Append("\">");
                All(sb, g.Children, af);
                sb.Append("</div>");
                break;
            case UiGrid g:
                sb.Append("<div class=\"ui-grid\" style=\"display:grid;gap:1rem;grid-template-columns:repeat(auto-fill,minmax(")
                  .Append(g.MinWidth).Append("px,1fr))\">");
                All(sb, g.Children, af);
                sb.Append("</div>");
                break;
            case UiColumns c:
                sb.Append("<div class=\"ui-columns\"><div class=\"ui-col\">");
                All(sb, c.Left, af);
                sb.Append("</div><div class=\"ui-col\">");
                All(sb, c.Right, af);
                sb.Append("</div></div>");
                break;
            case UiCard c:
                sb.Append("<section class=\"ui-card\">");
                if (c.Title != null) sb.Append("<h2>").Append(E(c.Title)).Append("</h2>");
                All(sb, c.Children, af);
                sb.Append("</section>");
                break;
            case UiPageHead p:
                sb.Append("<header class=\"ui-pagehead\">");
                if (!string.IsNullOrEmpty(p.Lead)) sb.Append("<p class=\"ui-lead\">").Append(E(p.Lead)).Append("</p>");
                if (p.Title != null) sb.Append("<h1>").Append(E(p.Title)).Append("</h1>");
                if (p.Act.Count > 0)
                {
                    sb.Append("<div class=\"ui-inline\">");
                    All(sb, p.Act, af);
                    sb.Append("</div>");
                }
                sb.Append("</header>");
                break;
            case UiTabs t:
                sb.Append("<nav class=\"ui-tabs\">");
                foreach (var tab in t.Tabs)
                    sb.Append("<a href=\"").Append(E(tab.Href)).Append('"')
                      .Append(tab.Active ? " class=\"active\" aria-current=\"page\"" : "").Append('>').Append(E(tab.Label)).Append("</a> ");
                sb.Append("</nav>");
                break;
            case UiStats s:
                sb.Append("<div class=\"ui-stats\">");
                foreach (var st in s.Stats)
                {
                    sb.Append(st.Href != null ? "<a href=\"" + E(st.Href) + "\"" : "<div").Append(" class=\"ui-stat ").Append(Tone(st.Tone)).Append("\">")
                      .Append("<strong>").Append(E(st.Value)).Append("</strong> <span>").Append(E(st.Label)).Append("</span>");
                    if (st.Note != null) sb.Append(" <small>").Append(E(st.Note)).Append("</small>");
                    sb.Append(st.Href != null ? "</a>" : "</div>");
                }
                sb.Append("</div>");
                break;

            case UiForm f:
                sb.Append("<form method=\"post\" class=\"ui-form\"").Append(f.Upload ? " enctype=\"multipart/form-data\"" : "").Append('>').Append(af);
                All(sb, f.Children, af);
                sb.Append("</form>");
                break;
            case UiHidden h:
                Hidden(sb, h.Name, h.Value);
                break;
            case UiCheckbox c:
                sb.Append("<div class=\"ui-field\"><label class=\"ui-check\"><input type=\"checkbox\" name=\"").Append(E(c.Name))
                  .Append("\" value=\"1\"").Append(c.Checked ? " checked" : "").Append(c.Required ? " required" : "").Append("> ")
                  .Append(E(c.Label)).Append("</label>");
                Help(sb, c);
                sb.Append("</div>");
                break;
            case UiRowEditor r:
                RowEditor(sb, r);
                break;
            case UiField f:
                Field(sb, f);
                break;

            case UiTable t:
                Table(sb, t, af);
                break;
            default:
                throw new NotSupportedException(node.GetType().Name);
        }
    }

    private static void Hidden(StringBuilder sb, string name, string? value) =>
        sb.Append("<input type=\"hidden\" name=\"").Append(E(name)).Append("\" value=\"").Append(E(value)).Append("\">");

    private static void Help(StringBuilder sb, UiField f)
    {
        if (!string.IsNullOrEmpty(f.Help)) sb.Append("<small class=\"ui-help\">").Append(E(f.Help)).Append("</small>");
    }

    /// <summary>Common attributes of a field's control: name, placeholder, required.</summary>
    private static string Attrs(UiField f) =>
        " name=\"" + E(f.Name) + "\"" + (f.Placeholder != null ? " placeholder=\"" + E(f.Placeholder) + "\"" : "") +
        (f.Required ? " required" : "");

    private static void Field(StringBuilder sb, UiField f)
    {
        sb.Append("<div class=\"ui-field\"><label><span class=\"ui-label\">").Append(E(f.Label)).Append("</span> ");
        switch (f)
        {
            case UiInput i:
                var type = i.Type switch
                {
                    UiInputType.Date => "date",
                    UiInputType.DateTime => "datetime-local",
                    UiInputType.Email => "email",
                    UiInputType.Tel => "tel",
                    _ => "text",
                };
                sb.Append("<input type=\"").Append(type).Append('"').Append(Attrs(i)).Append(" value=\"").Append(E(i.Value)).Append("\">");
                break;
            case UiTextArea t:
                sb.Append("<textarea rows=\"").Append(t.Rows).Append('"').Append(Attrs(t)).Append('>').Append(E(t.Value)).Append("</textarea>");
                break;
            case UiSelect s:
                sb.Append("<select").Append(Attrs(s)).Append('>');
                foreach (var o in s.Options) Option(sb, o, o.Value == s.Value);
                sb.Append("</select>");
                break;
            case UiTags t:
                var list = "dl-" + t.Name;
                sb.Append("<input type=\"text\"").Append(Attrs(t)).Append(" value=\"").Append(E(t.Value)).Append("\" list=\"").Append(E(list)).Append("\">")
                  .Append("<datalist id=\"").Append(E(list)).Append("\">");
                foreach (var s in t.Suggestions) sb.Append("<option value=\"").Append(E(s)).Append("\">");
                sb.Append("</datalist>");
                break;
            case UiFile fi:
                sb.Append("<input type=\"file\"").Append(Attrs(fi)).Append(fi.Accept != null ? " accept=\"" + E(fi.Accept) + "\"" : "").Append('>');
                break;
            case UiImage im:
                sb.Append("<input type=\"text\"").Append(Attrs(im)).Append(" value=\"").Append(E(im.Value)).Append("\">");
                break;
            case UiLookup l:
                sb.Append("<input type=\"text\"").Append(Attrs(l)).Append(" value=\"").Append(E(l.Value)).Append("\" data-lookup=\"")
                  .Append(E(l.Url)).Append('"').Append(l.AutoSubmit ? " onchange=\"this.form.submit()\"" : "").Append("> <span class=\"ui-lookup-text\">")
                  .Append(E(l.Text)).Append("</span>");
                break;
        }
        sb.Append("</label>");
        Help(sb, f);
        sb.Append("</div>");
    }

    /// <summary>Rows of text inputs: `name.count` (with one empty row for adding) and `name.{i}.{column}`.</summary>
    private static void RowEditor(StringBuilder sb, UiRowEditor r)
    {
        sb.Append("<div class=\"ui-field\"><span class=\"ui-label\">").Append(E(r.Label)).Append("</span>");
        Hidden(sb, r.Name + ".count", (r.Rows.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append("<table class=\"ui-rows\"><thead><tr>");
        foreach (var c in r.Columns)
            sb.Append("<th").Append(c.Width != null ? " style=\"width:" + E(c.Width) + "\"" : "").Append('>').Append(E(c.Label)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        for (var i = 0; i <= r.Rows.Count; i++)
        {
            if (i == r.Rows.Count) sb.Append("<tr><td colspan=\"").Append(r.Columns.Count).Append("\">").Append(E(r.AddLabel)).Append("</td></tr>");
            sb.Append("<tr>");
            for (var j = 0; j < r.Columns.Count; j++)
            {
                var c = r.Columns[j];
                var value = i < r.Rows.Count && j < r.Rows[i].Values.Count ? r.Rows[i].Values[j] : "";
                sb.Append("<td><input type=\"text\" name=\"").Append(E($"{r.Name}.{i}.{c.Name}")).Append("\" value=\"").Append(E(value)).Append('"')
                  .Append(c.Placeholder != null ? " placeholder=\"" + E(c.Placeholder) + "\"" : "").Append("></td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
        Help(sb, r);
        sb.Append("</div>");
    }

    private static void Option(StringBuilder sb, UiOption o, bool selected) =>
        sb.Append("<option value=\"").Append(E(o.Value)).Append('"').Append(selected ? " selected" : "").Append('>').Append(E(o.Label)).Append("</option>");

    /// <summary>Plain text of a cell, for the search box when the row gives none.</summary>
    private static string Plain(object? cell) => cell switch
    {
        string s => s,
        UiText t => t.Text,
        UiLink l => l.Text,
        UiBadge b => b.Text,
        UiGroup g => string.Join(" ", g.Children.Select(Plain)),
        _ => "",
    };

    /// <summary>The class attribute of a column's cells ("" when plain).</summary>
    private static string ColCss(UiColumn c)
    {
        var css = ((c.Numeric ? " ui-num" : "") + (c.End ? " ui-end" : "") + (c.Phone ? "" : " ui-nophone")).Trim();
        return css.Length > 0 ? " class=\"" + css + "\"" : "";
    }

    private static void Table(StringBuilder sb, UiTable t, string af)
    {
        var tools = t.Search != null || t.Filter != null;
        sb.Append("<div class=\"ui-table\">");
        if (tools)
        {
            sb.Append("<div class=\"ui-inline\">");
            if (t.Search != null)
                sb.Append("<input type=\"search\" class=\"ui-search\" placeholder=\"").Append(E(t.Search)).Append("\" oninput=\"uiTable(this)\">");
            if (t.Filter != null)
            {
                sb.Append("<label>").Append(E(t.Filter.Label)).Append(" <select class=\"ui-filter\" onchange=\"uiTable(this)\">");
                foreach (var (key, label) in t.Filter.Options)
                    sb.Append("<option value=\"").Append(E(key)).Append("\">").Append(E(label)).Append("</option>");
                sb.Append("</select></label>");
            }
            sb.Append("</div>");
        }
        if (t.Rows.Count == 0 && t.EmptyText != null)
            sb.Append("<p class=\"ui-empty\">").Append(E(t.EmptyText)).Append("</p>");
        else
        {
            sb.Append("<table><thead><tr>");
            foreach (var c in t.Columns)
            {
                sb.Append("<th").Append(ColCss(c)).Append('>').Append(E(c.Label)).Append("</th>");
            }
            sb.Append("</tr></thead><tbody>");
            foreach (var row in t.Rows)
            {
                var search = row.SearchText ?? string.Join(" ", row.Values.Select(Plain));
                var filters = (row.Tags is { Length: > 0 } ? new[] { row.Tags } : []).Concat(row.Filters);
                sb.Append("<tr data-search=\"").Append(E(search.ToLowerInvariant())).Append("\" data-filter=\"").Append(E(string.Join("|", filters))).Append('"');
                if (row.Cells != null)
                    foreach (var (k, v) in row.Cells) sb.Append(" data-").Append(E(k)).Append("=\"").Append(E(v)).Append('"');
                sb.Append('>');
                for (var i = 0; i < row.Values.Count; i++)
                {
                    sb.Append("<td").Append(i < t.Columns.Count ? ColCss(t.Columns[i]) : "").Append('>');
                    var link = i == 0 && row.Href != null && row.Values[0] is not UiLink;
                    if (link) sb.Append("<a href=\"").Append(E(row.Href)).Append("\">");
                    switch (row.Values[i])
                    {
                        case UiNode n: Write(sb, n, af); break;
                        case null: break;
                        case var o: sb.Append(E(o.ToString())); break;
                    }
                    if (link) sb.Append("</a>");
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
        }
        All(sb, t.Below, af);
        sb.Append("</div>");
        if (tools) sb.Append(TableScript);
    }
}
