/*
 * Stand-in for the CMS host: replaces the host's plugin builder. Recorder is the IPluginBuilder
 * that PluginHost hands to Configure; it only records what the plugin declares and registers
 * (strings, tables, settings, mail templates, blocks, events, start-up hooks, routes, operations,
 * providers, page roles, admin sections, dashboard cards, attention providers).
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

public sealed partial class PluginHost
{
    /// <summary>The recording builder.</summary>
    internal sealed class Recorder : IPluginBuilder, IPluginLifecycle, IAdminBuilder
    {
        public sealed record RouteReg(string Path, Func<IPluginContext, CancellationToken, Task<PluginResult>> Handler, PublicRouteOptions? Options);
        public sealed record BlockReg(BlockSpec Spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> Render);
        public sealed record OperationReg(PluginOperationSpec Spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> Handler);
        public sealed record PageReg(string Path, string? Title, Func<IPluginContext, CancellationToken, Task<PluginResult>> Handler);
        public sealed record LinkReg(string LabelKey, string Path, string Icon, string? Permission, bool Badge, string[] ActivePrefixes);

        /// <summary>One admin section with its pages, nav links and badge.</summary>
        public sealed class AdminSection(string titleKey, string icon, AdminGroup group, int order) : IAdminSectionBuilder
        {
            public string TitleKey { get; } = titleKey;
            public string Icon { get; } = icon;
            public AdminGroup Group { get; } = group;
            public int Order { get; } = order;
            public List<PageReg> Pages { get; } = [];
            public List<LinkReg> Links { get; } = [];
            public PluginBadgeProvider? BadgeProvider { get; private set; }

            public IAdminSectionBuilder Page(string path, string? title, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler)
            {
                Pages.Add(new(path, title, handler));
                return this;
            }

            public IAdminSectionBuilder Link(string labelKey, string path, string icon, string? permission = null, bool badge = false, params string[] activePrefixes)
            {
                Links.Add(new(labelKey, path, icon, permission, badge, activePrefixes));
                return this;
            }

            public IAdminSectionBuilder Badge(PluginBadgeProvider provider)
            {
                BadgeProvider = provider;
                return this;
            }
        }

        public Dictionary<string, Dictionary<string, string>> Texts { get; } = [];
        public DataBuilder DataBuilder { get; } = new();
        public SettingsBuilder SettingsBuilder { get; } = new();
        public Dictionary<string, MailTemplateSpec> MailTemplates { get; } = [];
        public List<BlockReg> Blocks { get; } = [];
        public List<(string Name, Func<IPluginContext, JsonNode?, Task> Handler)> Events { get; } = [];
        public List<(string Name, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> Handler)> Questions { get; } = [];
        public List<Func<IPluginContext, Task>> OnLoad { get; } = [];
        public List<RouteReg> Routes { get; } = [];
        public List<OperationReg> Operations { get; } = [];
        public List<PluginMenuProvider> Menus { get; } = [];
        public List<PluginSitemapProvider> Sitemaps { get; } = [];
        public List<(string GroupKey, LinkTargetProvider Provider)> Links { get; } = [];
        public List<PageRoleSpec> PageRoles { get; } = [];
        public List<AdminSection> Sections { get; } = [];
        public List<Func<IPluginContext, CancellationToken, Task<DashboardCard?>>> Cards { get; } = [];
        public List<PluginAttentionProvider> Attention { get; } = [];

        public void Strings(string culture, IReadOnlyDictionary<string, string> texts)
        {
            if (!Texts.TryGetValue(culture, out var d)) Texts[culture] = d = [];
            foreach (var (k, v) in texts) d[k] = v;
        }

        public IDataBuilder Data => DataBuilder;
        public ISettingsBuilder Settings => SettingsBuilder;
        public void MailTemplate(MailTemplateSpec spec) => MailTemplates[spec.Key] = spec;
        public void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render) => Blocks.Add(new(spec, render));
        public void On(string eventName, Func<IPluginContext, JsonNode?, Task> handler) => Events.Add((eventName, handler));
        public void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler) => Questions.Add((eventName, handler));
        public IPluginLifecycle Lifecycle => this;
        void IPluginLifecycle.OnLoad(Func<IPluginContext, Task> onLoad) => OnLoad.Add(onLoad);

        public void Route(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions? options = null) =>
            Routes.Add(new(path, handler, options));

        public void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler) =>
            Operations.Add(new(spec, handler));

        public void Menu(PluginMenuProvider provider) => Menus.Add(provider);
        public void Sitemap(PluginSitemapProvider provider) => Sitemaps.Add(provider);
        public void LinkTargets(string groupKey, LinkTargetProvider provider) => Links.Add((groupKey, provider));
        public void PageRole(PageRoleSpec spec) => PageRoles.Add(spec);
        public IAdminBuilder Admin => this;

        public IAdminSectionBuilder Section(string titleKey, string icon, AdminGroup group, int order)
        {
            var s = new AdminSection(titleKey, icon, group, order);
            Sections.Add(s);
            return s;
        }

        public void DashboardCard(Func<IPluginContext, CancellationToken, Task<DashboardCard?>> card) => Cards.Add(card);
        void IAdminBuilder.Attention(PluginAttentionProvider provider) => Attention.Add(provider);
    }
}
