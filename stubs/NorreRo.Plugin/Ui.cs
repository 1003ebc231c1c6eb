/*
 * Stand-in for the CMS host's SDK: the admin UI model. Replaces the host's `Ui` factory and its
 * node types (`UiNode` and friends), which the plugin builds its admin pages from. The nodes are
 * plain records that only carry what the factories were given; UiHtml.cs turns a tree into HTML.
 */
namespace NorreRo.Plugin;

public enum UiTone { Success, Warning, Danger, Info, Muted, Neutral }

public enum UiButtonKind { Primary, Secondary, Danger, Subtle }

public enum UiInputType { Text, Date, DateTime, Email, Tel }

/// <summary>Base of every node of an admin page.</summary>
public abstract record UiNode;

// ---- Text & small pieces ---------------------------------------------------------------------

public sealed record UiText(string Text, UiTone Tone) : UiNode;
public sealed record UiEmpty(string Text) : UiNode;
public sealed record UiBadge(string Text, UiTone Tone) : UiNode;
public sealed record UiRaw(string Html) : UiNode;
public sealed record UiHeading(string Text, int Level) : UiNode;
public sealed record UiAlert(string Text, UiTone Tone) : UiNode;
public sealed record UiLink(string Text, string Href, bool NewTab) : UiNode;
public sealed record UiImg(string Src, string Alt, int Size) : UiNode;
public sealed record UiKeyValue(IReadOnlyList<(string Key, string Value)> Pairs) : UiNode;

// ---- Buttons & actions -----------------------------------------------------------------------

public sealed record UiButton(string Label, string Href, UiButtonKind Kind, string? Icon, bool Small) : UiNode;

public sealed record UiSubmit(string Label, UiButtonKind Kind, string? Name, string? Value,
    string? Confirm, string? Icon, bool Small) : UiNode;

/// <summary>A button that posts its hidden fields back to the page.</summary>
public sealed record UiAction(string Label, IReadOnlyDictionary<string, string> Hidden, UiButtonKind Kind,
    string? Confirm, string? Icon) : UiNode
{
    public bool WithLabel { get; init; }
}

// ---- Layout ----------------------------------------------------------------------------------

/// <summary>Stack, inline row or form button row: `Css` names which.</summary>
public sealed record UiGroup(string Css, IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiGrid(int MinWidth, IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiColumns(IReadOnlyList<UiNode> Left, IReadOnlyList<UiNode> Right) : UiNode;
public sealed record UiCard(string? Title, IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiPageHead(string? Lead, string? Title, IReadOnlyList<UiNode> Act) : UiNode;
public sealed record UiTab(string Label, string Href, bool Active = false);
public sealed record UiTabs(IReadOnlyList<UiTab> Tabs) : UiNode;
public sealed record UiStat(string Label, string Value, string? Note, UiTone Tone, string? Href);
public sealed record UiStats(IReadOnlyList<UiStat> Stats) : UiNode;

// ---- Forms -----------------------------------------------------------------------------------

public sealed record UiForm(IReadOnlyList<UiNode> Children) : UiNode
{
    /// <summary>Posts as multipart/form-data (file inputs).</summary>
    public bool Upload { get; init; }
}

public sealed record UiHidden(string Name, string Value) : UiNode;
public sealed record UiOption(string Value, string Label);

/// <summary>Base of the labelled form fields.</summary>
public abstract record UiField(string Name, string Label) : UiNode
{
    public string? Help { get; init; }
    public string? Placeholder { get; init; }
    public bool Required { get; init; }
}

public sealed record UiInput(string Name, string Label, string Value, UiInputType Type) : UiField(Name, Label);
public sealed record UiTextArea(string Name, string Label, string Value, int Rows) : UiField(Name, Label);
public sealed record UiSelect(string Name, string Label, string Value, IReadOnlyList<UiOption> Options) : UiField(Name, Label);
public sealed record UiCheckbox(string Name, string Label, bool Checked) : UiField(Name, Label);
public sealed record UiTags(string Name, string Label, string Value, IReadOnlyList<string> Suggestions) : UiField(Name, Label);
public sealed record UiFile(string Name, string Label, string? Accept) : UiField(Name, Label);
public sealed record UiImage(string Name, string Label, string Value) : UiField(Name, Label);

/// <summary>Picker whose items come from `Url` (answered with PluginResult.Lookup).</summary>
public sealed record UiLookup(string Name, string Label, string Url, string Value, string Text) : UiField(Name, Label)
{
    public bool AutoSubmit { get; init; }
}

public sealed record UiLookupItem(string Value, string Label, string? Meta = null, string? Group = null);

public sealed record UiRowColumn(string Name, string Label, string? Placeholder, string? Width);
public sealed record UiRowValue(string Key, IReadOnlyList<string> Values);

/// <summary>Repeatable rows, posted as `name.count` and `name.{i}.{column}`.</summary>
public sealed record UiRowEditor(string Name, string Label, IReadOnlyList<UiRowColumn> Columns,
    IReadOnlyList<UiRowValue> Rows, string AddLabel) : UiField(Name, Label);

// ---- Tables ----------------------------------------------------------------------------------

public sealed record UiColumn(string Label, bool Sortable, bool End, bool Numeric)
{
    /// <summary>false hides the column on narrow screens.</summary>
    public bool Phone { get; init; } = true;
}

/// <summary>A table row: `Values` are the cells (string or UiNode), `SearchText` what the search box matches.</summary>
public sealed record UiTableRow(IReadOnlyList<object?> Values, string? SearchText = null)
{
    public string? Href { get; init; }
    public IReadOnlyDictionary<string, string>? Cells { get; init; }
    public IReadOnlyList<string> Filters { get; init; } = [];
    public string? Tags { get; init; }
}

public sealed record UiListFilter(string Label, IReadOnlyList<(string Key, string Label)> Options);

public sealed record UiTable(IReadOnlyList<UiColumn> Columns, IReadOnlyList<UiTableRow> Rows, string? Search,
    int PageSize, string? EmptyText) : UiNode
{
    public UiListFilter? Filter { get; init; }
    public IReadOnlyList<UiNode?> Below { get; init; } = [];
}

/// <summary>Factory of the admin UI nodes.</summary>
public static class Ui
{
    private static UiNode[] Some(IEnumerable<UiNode?> nodes) => nodes.OfType<UiNode>().ToArray();

    // Text & small pieces
    public static UiNode Text(string text, UiTone tone = UiTone.Neutral) => new UiText(text, tone);
    public static UiNode Muted(string text) => new UiText(text, UiTone.Muted);
    public static UiNode Empty(string text) => new UiEmpty(text);
    public static UiNode Badge(string text, UiTone tone = UiTone.Neutral) => new UiBadge(text, tone);
    public static UiNode Html(string html) => new UiRaw(html);
    public static UiNode Heading(string text, int level) => new UiHeading(text, level);
    public static UiNode Alert(string text, UiTone tone) => new UiAlert(text, tone);
    public static UiNode Link(string text, string href, bool newTab = false) => new UiLink(text, href, newTab);
    public static UiNode Img(string src, string alt, int size) => new UiImg(src, alt, size);
    public static UiNode KeyValue(params (string Key, string Value)[] pairs) => new UiKeyValue(pairs);

    // Buttons & actions
    public static UiNode Button(string label, string href, UiButtonKind variant = UiButtonKind.Secondary,
        string? icon = null, bool small = false) => new UiButton(label, href, variant, icon, small);

    public static UiNode Submit(string label, UiButtonKind kind = UiButtonKind.Primary, string? name = null,
        string? value = null, string? confirm = null, string? icon = null, bool small = false) =>
        new UiSubmit(label, kind, name, value, confirm, icon, small);

    public static UiAction Action(string label, string action, string? id = null,
        UiButtonKind kind = UiButtonKind.Secondary, string? confirm = null, string? icon = null)
    {
        var hidden = new Dictionary<string, string> { ["action"] = action };
        if (id != null) hidden["id"] = id;
        return new(label, hidden, kind, confirm, icon);
    }

    public static UiAction Action(string label, IReadOnlyDictionary<string, string> hidden,
        UiButtonKind kind = UiButtonKind.Secondary, string? confirm = null, string? icon = null) =>
        new(label, hidden, kind, confirm, icon);

    // Layout
    public static UiNode Stack(params UiNode?[] children) => new UiGroup("ui-stack", Some(children));
    public static UiNode Inline(params UiNode?[] children) => new UiGroup("ui-inline", Some(children));
    public static UiNode Grid(int minWidth, params UiNode?[] children) => new UiGrid(minWidth, Some(children));
    public static UiNode Columns(IEnumerable<UiNode?> left, IEnumerable<UiNode?> right) => new UiColumns(Some(left), Some(right));
    public static UiNode Card(params UiNode?[] children) => new UiCard(null, Some(children));
    public static UiNode Card(string title, params UiNode?[] children) => new UiCard(title, Some(children));
    public static UiNode PageHead(string? lead = null, string? title = null, params UiNode?[] act) =>
        new UiPageHead(lead, title, Some(act));
    public static UiNode Tabs(params UiTab[] tabs) => new UiTabs(tabs);
    public static UiTab Tab(string label, string href, bool active) => new(label, href, active);
    public static UiNode Stats(params UiStat[] stats) => new UiStats(stats);
    public static UiStat Stat(string label, string value, string? note = null, UiTone tone = UiTone.Neutral,
        string? href = null) => new(label, value, note, tone, href);

    // Forms
    public static UiForm Form(params UiNode?[] children) => new(Some(children));
    public static UiNode FormActions(params UiNode?[] children) => new UiGroup("ui-form-actions", Some(children));
    public static UiNode Hidden(string name, string value) => new UiHidden(name, value);
    public static UiInput Input(string name, string label, string value, UiInputType type = UiInputType.Text) =>
        new(name, label, value, type);
    public static UiTextArea TextArea(string name, string label, string value, int rows) => new(name, label, value, rows);
    public static UiSelect Select(string name, string label, string value, params UiOption[] options) =>
        new(name, label, value, options);
    public static UiOption Option(string value, string label) => new(value, label);
    public static UiCheckbox Checkbox(string name, string label, bool isChecked) => new(name, label, isChecked);
    public static UiTags Tags(string name, string label, string value, IEnumerable<string> suggestions) =>
        new(name, label, value, suggestions.ToArray());
    public static UiNode File(string name, string label, string? accept = null) => new UiFile(name, label, accept);
    public static UiNode Image(string name, string label, string value) => new UiImage(name, label, value);
    public static UiLookup Lookup(string name, string label, string url, string value, string text) =>
        new(name, label, url, value, text);
    public static UiLookupItem LookupItem(string value, string label, string? meta = null, string? group = null) =>
        new(value, label, meta, group);
    public static UiNode RowEditor(string name, string label, IReadOnlyList<UiRowColumn> columns,
        IEnumerable<UiRowValue> rows, string addLabel) => new UiRowEditor(name, label, columns, rows.ToArray(), addLabel);
    public static UiRowColumn RowColumn(string name, string label, string? placeholder = null, string? width = null) =>
        new(name, label, placeholder, width);
    public static UiRowValue RowValue(string key, params string[] values) => new(key, values);

    // Tables
    public static UiTable Table(IReadOnlyList<UiColumn> columns, IEnumerable<UiTableRow> rows, string? search = null,
        int pageSize = 0, string? emptyText = null) => new(columns, rows.ToArray(), search, pageSize, emptyText);
    public static UiColumn Column(string label, bool sortable = true, bool end = false, bool numeric = false) =>
        new(label, sortable, end, numeric);
    public static UiTableRow Row(params object?[] cells) => new(cells);
    public static UiTableRow RowFor(string searchText, params object?[] cells) => new(cells, searchText);
    public static UiListFilter ListFilter(string label, params (string Key, string Label)[] options) => new(label, options);
}
