/*
 * Stand-in for the CMS host's plugin SDK: the contracts a plugin sees. IPlugin and the builder it
 * is configured with, the context handed to every callback (request, data, files, settings, mail,
 * member accounts, site), the declaration records (blocks, page roles, mail templates, settings,
 * operations, menus, sitemap, link targets, dashboard) and PluginResult. Only the members that the
 * plugin calls are here; PluginHost and the services beside this file implement them plainly.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

// ── Entry point and builder ─────────────────────────────────────────────────

/// <summary>A plugin: configured once, then called through what it registered.</summary>
public interface IPlugin
{
    void Configure(IPluginBuilder b);
}

/// <summary>Records what a plugin declares and registers.</summary>
public interface IPluginBuilder
{
    void Strings(string culture, IReadOnlyDictionary<string, string> texts);
    IDataBuilder Data { get; }
    ISettingsBuilder Settings { get; }
    void MailTemplate(MailTemplateSpec spec);
    void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render);
    void On(string eventName, Func<IPluginContext, JsonNode?, Task> handler);
    void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);
    IPluginLifecycle Lifecycle { get; }
    void Route(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions? options = null);
    void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);
    void Menu(PluginMenuProvider provider);
    void Sitemap(PluginSitemapProvider provider);
    void LinkTargets(string groupKey, LinkTargetProvider provider);
    void PageRole(PageRoleSpec spec);
    IAdminBuilder Admin { get; }
}

/// <summary>Hooks run by the host around the plugin's life.</summary>
public interface IPluginLifecycle
{
    void OnLoad(Func<IPluginContext, Task> onLoad);
}

/// <summary>Admin area registrations.</summary>
public interface IAdminBuilder
{
    IAdminSectionBuilder Section(string titleKey, string icon, AdminGroup group, int order);
    void DashboardCard(Func<IPluginContext, CancellationToken, Task<DashboardCard?>> card);
    void Attention(PluginAttentionProvider provider);
}

/// <summary>One admin section: its pages under /admin/p/{plugin}/, its nav links and badge.</summary>
public interface IAdminSectionBuilder
{
    IAdminSectionBuilder Page(string path, string? title, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler);
    IAdminSectionBuilder Link(string labelKey, string path, string icon, string? permission = null, bool badge = false, params string[] activePrefixes);
    IAdminSectionBuilder Badge(PluginBadgeProvider provider);
}

public enum AdminGroup { Content }

public delegate Task<IReadOnlyList<MenuEntry>> PluginMenuProvider(IPluginContext ctx, string menu, CancellationToken ct);
public delegate Task<IEnumerable<SitemapEntry>> PluginSitemapProvider(IPluginContext ctx, CancellationToken ct);
public delegate Task<IEnumerable<LinkTarget>> LinkTargetProvider(IPluginContext ctx, CancellationToken ct);
public delegate Task<string?> PluginBadgeProvider(IPluginContext ctx, CancellationToken ct);
public delegate Task<IReadOnlyList<AttentionNote>> PluginAttentionProvider(IPluginContext ctx, CancellationToken ct);

// ── Declarations ────────────────────────────────────────────────────────────

/// <summary>Declares the plugin's tables.</summary>
public interface IDataBuilder
{
    IDataBuilder Table(string name, Action<ITableBuilder> define);
}

/// <summary>Declares one table's columns and indexes; each table has an implicit row id.</summary>
public interface ITableBuilder
{
    ITableBuilder Int(string column, bool required = false, string? defaultValue = null);
    ITableBuilder Text(string column, bool required = false, string? defaultValue = null);
    ITableBuilder Bool(string column, bool required = false, string? defaultValue = null);
    ITableBuilder Json(string column, bool required = false, string? defaultValue = null);
    ITableBuilder Timestamp(string column, bool required = false, string? defaultValue = null);
    ITableBuilder Index(params string[] columns);
    ITableBuilder UniqueIndex(params string[] columns);
}

/// <summary>Declares the site settings of the plugin (shown on its settings page).</summary>
public interface ISettingsBuilder
{
    ISettingsBuilder Add(SettingSpec spec);
    ISettingsBuilder Choice(string key, string labelKey, string defaultValue, IReadOnlyList<SettingOption> options, string? helpKey = null);
    ISettingsBuilder Text(string key, string labelKey, string defaultValue = "", string? helpKey = null, bool multiline = false);
}

/// <summary>Text, Image (a media path), Lines (one value a line), Color, Bool (a tick), Number,
/// FlaggedLines (one value a line, each with a tick stored as "value|1").</summary>
public enum SettingKind { Text, Image, Lines, Color, Bool, Number, FlaggedLines }

public sealed record SettingSpec(string Key, string LabelKey, SettingKind Kind)
{
    public string? Group { get; init; }
    public string? Default { get; init; }
    public string? Help { get; init; }
    public string? AddLabel { get; init; }
    /// <summary>Label of the per-line tick of <see cref="SettingKind.FlaggedLines"/>.</summary>
    public string? FlagLabel { get; init; }
    /// <summary>Text key of the hint shown in an empty line of <see cref="SettingKind.FlaggedLines"/>.</summary>
    public string? Placeholder { get; init; }
    /// <summary>Choices of a choice setting.</summary>
    public IReadOnlyList<SettingOption>? Options { get; init; }
}

public sealed record SettingOption(string Value, string LabelKey);

public sealed record MailTemplateSpec(string Key, string Name, string Description, string Subject, string Body)
{
    public IReadOnlyList<MailPlaceholder> Placeholders { get; init; } = [];
}

public sealed record MailPlaceholder(string Token, string Description);

public sealed record BlockSpec(string Type, string NameKey, string DescriptionKey)
{
    public string? Category { get; init; }
    public string? IconSvg { get; init; }
    public IReadOnlyList<FieldSpec> Fields { get; init; } = [];
}

public enum FieldKind { Text, TextArea, Select }

public sealed record FieldSpec(string Key, string LabelKey, FieldKind Kind)
{
    public string? Placeholder { get; init; }
    public string? Help { get; init; }
    public string? Default { get; init; }
    public IReadOnlyList<FieldOption> Options { get; init; } = [];
}

public sealed record FieldOption(string Value, string LabelKey);

[Flags]
public enum PluginMethod { Get = 1, Post = 2 }

public sealed class PublicRouteOptions
{
    public PluginMethod Methods { get; init; } = PluginMethod.Get | PluginMethod.Post;
    public bool DefaultLanguageOnly { get; init; }
    public bool Antiforgery { get; init; }
    public int PostsPerMinute { get; init; }
}

public sealed record PluginOperationSpec(string Name, string Description, string Example, bool Write, bool Personal, bool Undoable);

public sealed record SitemapEntry(string Path, DateTime? LastModified);

public sealed record LinkTarget(string Label, string Url);

public sealed record MenuEntry(string Label, string Url)
{
    public string? Icon { get; init; }
    public int Order { get; init; }
    public string? Badge { get; init; }
    public IReadOnlyList<MenuEntry> Children { get; init; } = [];
}

public sealed record PageRoleSpec(string Key, string NameKey)
{
    public string? Description { get; init; }
    public IReadOnlyList<PageVariable> Variables { get; init; } = [];
    public Func<IPluginContext, IReadOnlyList<PageBlockSeed>>? Layout { get; init; }
    public Func<IPluginContext, CancellationToken, Task<string>>? Preview { get; init; }
    public Func<IPluginContext, CancellationToken, Task<PageScope>>? Scope { get; init; }
}

public sealed record PageVariable(string Name, string LabelKey)
{
    public bool Html { get; init; }
}

public sealed record PageScope(IReadOnlyDictionary<string, string> Values, IReadOnlyCollection<string> HtmlNames);

public sealed record PageBlockSeed(string BlockType)
{
    public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();
}

public sealed record AttentionNote(string Title, string Text, string Url)
{
    public UiTone Tone { get; init; }
}

public sealed record DashboardCard(string Title, IReadOnlyList<DashboardRow> Rows)
{
    public string? AllUrl { get; init; }
    public string? AllLabel { get; init; }
}

public sealed record DashboardRow(string Title, string Url)
{
    public string? Icon { get; init; }
    public string? Meta { get; init; }
    public string? Badge { get; init; }
}

// ── The context of a call ───────────────────────────────────────────────────

/// <summary>What the host hands to every callback of the plugin.</summary>
public interface IPluginContext
{
    /// <summary>The text of <paramref name="key"/> in the request's language, {0}… filled from args.</summary>
    string T(string key, params object?[] args);
    void Log(string message);
    IPluginData Data { get; }
    IPluginFiles Files { get; }
    IPluginRequest Request { get; }
    IPluginSettings Settings { get; }
    IPluginSite Site { get; }
    IPluginMail Mail { get; }
    IPluginMembers Members { get; }
    /// <summary>The signed-in front-end member, or null.</summary>
    PluginMember? Member { get; }
    /// <summary>The signed-in admin user.</summary>
    IPluginUser User { get; }
    /// <summary>The placed block being rendered, or null outside block rendering.</summary>
    IPluginBlock? Block { get; }
    /// <summary>Ready markup of the hidden antiforgery input.</summary>
    string Antiforgery { get; }
    CultureInfo Culture { get; }
    /// <summary>Values of the page role the block sits on, keyed "role.name".</summary>
    IReadOnlyDictionary<string, string> PageScope { get; }
    Task<string> RenderPageAsync(string role, PageScope scope, CancellationToken ct = default);
}

public interface IPluginRequest
{
    bool IsPost { get; }
    /// <summary>The posted "action" field, "" when absent.</summary>
    string Action { get; }
    /// <summary>Query value, "" when missing.</summary>
    string Q(string name);
    /// <summary>Posted form value, "" when missing.</summary>
    string F(string name);
    /// <summary>Route value of a "{name}" segment, "" when missing.</summary>
    string R(string name);
    string ClientIp { get; }
    IReadOnlyDictionary<string, string> Form { get; }
    IReadOnlyList<IPluginUpload> Files { get; }
    IPluginUpload? File(string field);
}

/// <summary>An uploaded file of the request.</summary>
public interface IPluginUpload
{
    string Field { get; }
    string FileName { get; }
    long Length { get; }
    Stream OpenRead();
}

public interface IPluginSettings
{
    string? Get(string key);
    bool GetBool(string key);
}

public interface IPluginSite
{
    string? Origin { get; }
    string? LogoUrl { get; }
    Task<PluginImage?> LoadImageAsync(string path, int maxSize, CancellationToken ct = default);
}

public sealed record PluginImage(byte[] Jpeg, int Width, int Height);

public interface IPluginFiles
{
    Task SaveAsync(string path, Stream content, CancellationToken ct = default);
    Task<Stream?> OpenAsync(string path, CancellationToken ct = default);
    Task DeleteAsync(string path, CancellationToken ct = default);
}

public interface IPluginMail
{
    Task<MailResult> SendAsync(string template, IReadOnlyList<string> to, IReadOnlyDictionary<string, string> values,
                               string? replyTo = null, CancellationToken ct = default);
}

public sealed record MailResult(bool Ok, string? Error = null);

public interface IPluginMembers
{
    Task<MemberAccount?> FindAsync(long memberId, CancellationToken ct = default);
    Task<MemberInviteResult> InviteAsync(string email, string displayName, string returnUrl, CancellationToken ct = default);
    Task<bool> SetPasswordAsync(long memberId, string password, CancellationToken ct = default);
    Task<bool> ChangePasswordAsync(long memberId, string currentPassword, string newPassword, CancellationToken ct = default);
    Task ResetTwoFactorAsync(long memberId, CancellationToken ct = default);
    Task DeleteAsync(long memberId, CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
}

public sealed record MemberAccount(long Id, string Email, string DisplayName, bool IsActive, bool TwoFactorEnabled);

public enum MemberInviteStatus { Created, Existing, Invalid, Unconfirmed }

public sealed record MemberInviteResult(MemberInviteStatus Status, MemberAccount? Account, string? Link);

public sealed record PluginMember(long Id, string Email, string DisplayName, bool TwoFactorEnabled);

public interface IPluginUser
{
    string Name { get; }
}

public interface IPluginBlock
{
    string? Get(string field);
}

// ── Data ────────────────────────────────────────────────────────────────────

public interface IPluginData
{
    IDataTable Table(string name);
}

public interface IDataTable
{
    Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default);
    Task<DataRow?> GetAsync(long id, CancellationToken ct = default);
    Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default);
    Task<long> CountAsync(DataQuery? query = null, CancellationToken ct = default);
    Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    Task<int> UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    Task<int> UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
    Task DeleteWhereAsync(DataQuery query, CancellationToken ct = default);
}

/// <summary>An immutable query: AND-ed equality filters and an ordering.</summary>
public sealed class DataQuery
{
    public static DataQuery Everything { get; } = new([], []);

    public IReadOnlyList<(string Column, object? Value)> Filters { get; }
    public IReadOnlyList<(string Column, bool Descending)> Orders { get; }

    private DataQuery(IReadOnlyList<(string, object?)> filters, IReadOnlyList<(string, bool)> orders)
    {
        Filters = filters;
        Orders = orders;
    }

    public DataQuery Eq(string column, object? value) => new([.. Filters, (column, value)], Orders);

    public DataQuery OrderBy(string column, bool descending = false) => new(Filters, [.. Orders, (column, descending)]);
}

/// <summary>One stored row: its id and its column values as the store gave them.</summary>
public sealed class DataRow(long id, IReadOnlyDictionary<string, object?> values)
{
    public long Id { get; } = id;

    private object? Raw(string column) => values.TryGetValue(column, out var v) ? v : null;

    public long Int(string column) => Raw(column) switch
    {
        null => 0,
        long l => l,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
        var o => Convert.ToInt64(o, CultureInfo.InvariantCulture),
    };

    /// <summary>The text, "" for NULL.</summary>
    public string Text(string column) => Raw(column) switch
    {
        null => "",
        string s => s,
        var o => Convert.ToString(o, CultureInfo.InvariantCulture) ?? "",
    };

    public bool Bool(string column) => Int(column) != 0;

    public DateTime? Timestamp(string column) =>
        DateTime.TryParse(Text(column), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public JsonNode? Json(string column) => Text(column) is { Length: > 0 } s ? JsonNode.Parse(s) : null;
}

// ── Results ─────────────────────────────────────────────────────────────────

/// <summary>What a route, page or block answers.</summary>
public sealed class PluginResult
{
    public enum Kinds { Page, Tree, Fragment, Redirect, NotFound, Json, Text, File, Stream, Lookup }

    public Kinds Kind { get; private init; }
    public string? Html { get; private init; }
    public UiNode? Tree { get; private init; }
    public string? Title { get; private init; }
    public string? Url { get; private init; }
    public string? Message { get; private init; }
    public bool Error { get; private init; }
    public JsonNode? JsonBody { get; private init; }
    public byte[]? Bytes { get; private init; }
    public Stream? Content { get; private init; }
    public string? ContentType { get; private init; }
    public string? FileName { get; private init; }
    public IReadOnlyList<UiLookupItem>? Items { get; private init; }
    public bool More { get; private init; }
    public List<KeyValuePair<string, string>> Headers { get; } = [];

    public static PluginResult Page(string html, string? title = null, string? description = null, string? canonical = null) =>
        new() { Kind = Kinds.Page, Html = html, Title = title };
    public static PluginResult Page(UiNode tree, string? title = null, string? description = null, string? canonical = null) =>
        new() { Kind = Kinds.Tree, Tree = tree, Title = title };
    public static PluginResult Fragment(string html) => new() { Kind = Kinds.Fragment, Html = html };
    public static PluginResult Redirect(string url, string? message = null, bool error = false) =>
        new() { Kind = Kinds.Redirect, Url = url, Message = message, Error = error };
    public static PluginResult NotFound() => new() { Kind = Kinds.NotFound };
    public static PluginResult Json(JsonNode json) => new() { Kind = Kinds.Json, JsonBody = json };
    public static PluginResult Text(string text, string contentType) =>
        new() { Kind = Kinds.Text, Html = text, ContentType = contentType };
    public static PluginResult File(byte[] content, string contentType, string? fileName = null) =>
        new() { Kind = Kinds.File, Bytes = content, ContentType = contentType, FileName = fileName };
    public static PluginResult FromStream(Stream content, string contentType, string? fileName) =>
        new() { Kind = Kinds.Stream, Content = content, ContentType = contentType, FileName = fileName };
    public static PluginResult Lookup(IReadOnlyList<UiLookupItem> items, bool more) =>
        new() { Kind = Kinds.Lookup, Items = items, More = more };

    /// <summary>Adds a response header; chainable.</summary>
    public PluginResult WithHeader(string name, string value)
    {
        Headers.Add(new(name, value));
        return this;
    }
}
