/*
 * Registers two page roles and one editor block with the host, and renders the HTML pieces those
 * pages are built from. The static Vars table is the single list behind everything else: each
 * role's variable list, the names that HtmlNames and IsHtml treat as HTML, and the options of the
 * block's slot field. Register and RenderAsync wrap NoInlining helpers, so a host without the
 * needed API means nothing is registered (or null is returned) rather than a failed load. When a
 * page is built, SlotAsync reads the block's "role.name" choice and looks it up in the page scope.
 * Every piece except a whole page_html is wrapped in the member area's stylesheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Verein;

/// <summary>Die Seiten-Rollen, die das Plugin dem NorreRo anbietet: den Mitglieder-Bereich und die Anmeldeseite, dazu einen
/// Baustein für den Seiten-Editor. Der Wert unter einem <c>..._html</c>-Schlüssel ist ein fertig gerendertes Stück
/// Mitglieder-Bereich — der Vorlage bleibt nur, es an die Stelle der Seite zu setzen.</summary>
internal static class VereinPages
{
  /// <summary>Der Mitglieder-Bereich auf Vereinsseiten.</summary>
  public const string Area = "area";

  /// <summary>Die Anmeldeseite unter <c>/mitglied</c>.</summary>
  public const string SignIn = "signin";

  /// <summary>Der Baustein, der ein Stück des Mitglieder-Bereichs an einer beliebigen Stelle der Seite druckt — einer für beide Rollen, gewählt ist
  /// das Stück erst <i>im Seiten-Editor</i>: sein <c>slot</c>-Feld nennt eine HTML-Variable, deren Wert die Seite schon beim Aufbau mitbringt.</summary>
  public const string SlotBlock = "verein_slot";

  /// <summary>
  /// One page variable: the role it belongs to, its name within that role, whether its value is
  /// HTML markup rather than plain text, and the translation key shown as its label. Role and Name
  /// together form the "role.name" key that the block field stores and that SlotAsync looks up in
  /// the page scope.
  /// </summary>
  private sealed record Var(string Role, string Name, bool Html, string Label);

  /// <summary>
  /// The table is read in order and never filtered for duplicates, so its order is the order of the
  /// editor's variable lists and of the block's options. Names must be unique within a role, but
  /// may repeat across roles: "title", "club" and "page_html" appear under both, and the role
  /// prefix keeps "area.page_html" apart from "signin.page_html". Only entries with Html set can be
  /// chosen in the block. For example, HtmlNames(Area) yields page_html, head_html, content_html
  /// and me_html, and the block offers six options in all.
  /// </summary>
  private static readonly Var[] Vars =
  [
    // area — der Mitglieder-Bereich
    new(Area, "title", false, "verein.page.var.title"),
    new(Area, "page", false, "verein.page.var.page"),
    new(Area, "club", false, "verein.page.var.club"),
    new(Area, "name", false, "verein.page.var.name"),
    new(Area, "first_name", false, "verein.page.var.firstName"),
    new(Area, "initials", false, "verein.page.var.initials"),
    new(Area, "board", false, "verein.page.var.board"),
    new(Area, "page_html", true, "verein.page.var.areaPage"),
    new(Area, "head_html", true, "verein.page.var.head"),
    new(Area, "content_html", true, "verein.page.var.content"),
    new(Area, "me_html", true, "verein.page.var.me"),

    // signin — die Anmeldeseite
    new(SignIn, "title", false, "verein.page.var.title"),
    new(SignIn, "club", false, "verein.page.var.club"),
    new(SignIn, "intro", false, "verein.page.var.intro"),
    new(SignIn, "failed", false, "verein.page.var.failed"),
    new(SignIn, "page_html", true, "verein.page.var.signinPage"),
    new(SignIn, "form_html", true, "verein.page.var.form")
  ];

  /// <summary>Die Namen der HTML-Variablen einer Rolle.</summary>
  public static IReadOnlyCollection<string> HtmlNames(string role) =>
    Vars.Where(v => v.Role == role && v.Html).Select(v => v.Name).ToList();

  /// <summary>Ob ein Baustein-Feld (<c>rolle.name</c>) auf einen <i>HTML</i>-Wert zeigt, den der Baustein drucken darf.</summary>
  public static bool IsHtml(string slot) => Vars.Any(v => v.Html && v.Role + "." + v.Name == slot);

  /// <summary>Trägt die beiden Rollen und den Baustein ein. Gestützt auf <see cref="RegisterCore"/>: fehlt dem CMS eine
  /// Schnittstelle, bleibt es bei keiner Rolle, statt das Plugin umzustürzen.</summary>
  public static void Register(IPluginBuilder b)
  {
    // If RegisterCore refers to a member or type the running host does not have, the runtime
    // raises MissingMethodException or TypeLoadException when it resolves that reference. Catching
    // both and doing nothing lets the plugin load without these roles and without the block. Any
    // other exception from the host's PageRole or Block calls is not caught and still reaches the
    // caller.
    try { RegisterCore(b); }
    catch (MissingMethodException) { }
    catch (TypeLoadException) { }
  }

  /// <summary>
  /// NoInlining keeps every reference to the page-role and block API inside this separate method.
  /// The runtime then resolves those references only when RegisterCore is first called, which
  /// happens inside Register's try, and not while compiling Register itself. If the method were
  /// inlined, the missing-member exception could be raised before the try is entered, and the catch
  /// clauses would never see it.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static void RegisterCore(IPluginBuilder b)
  {
    // The member-area role. Its variables are the Area rows of Vars, each keeping its Html flag.
    // The default layout for a new page is a single slot block pointing at "area.page_html", so
    // the whole area is one piece that editors can move or replace like any block. Scope ignores
    // its second argument and supplies the sample values from SampleArea, together with the Area
    // HTML names, so the editor preview shows filled-in content. This role sets no Preview.
    b.PageRole(new PageRoleSpec(Area, "verein.page.area")
    {
      Description = "verein.page.areaDesc",
      Variables = Vars.Where(v => v.Role == Area).Select(v => new PageVariable(v.Name, v.Label) { Html = v.Html }).ToList(),
      Layout = _ => [Slot("area.page_html")],
      Scope = (ctx, _) => Task.FromResult(new PageScope(SampleArea(ctx), HtmlNames(Area)))
    });

    // The sign-in role follows the same pattern: variables from the SignIn rows, and a default
    // layout with one slot block pointing at "signin.page_html". Unlike the area, it sets Preview,
    // whose lambda always returns the fixed path "/mitglied" and ignores both of its arguments.
    // Scope takes its values from VereinPublic.SignInValues(ctx, false) rather than from a sample
    // builder in this class, and passes the SignIn HTML names alongside them.
    b.PageRole(new PageRoleSpec(SignIn, "verein.page.signin")
    {
      Description = "verein.page.signinDesc",
      Variables = Vars.Where(v => v.Role == SignIn).Select(v => new PageVariable(v.Name, v.Label) { Html = v.Html }).ToList(),
      Layout = _ => [Slot("signin.page_html")],
      Preview = (ctx, _) => Task.FromResult("/mitglied"),
      Scope = (ctx, _) => Task.FromResult(new PageScope(VereinPublic.SignInValues(ctx, false), HtmlNames(SignIn)))
    });

    // The block that the two layouts above seed through Slot. It sits in the "design" category,
    // and IconSvg holds SVG child elements with no outer svg tag. It has one select field, "slot".
    // SlotAsync renders it, so the same handler serves the seeded layouts and any slot block an
    // editor adds by hand, on either kind of page.
    b.Block(new BlockSpec(SlotBlock, "verein.page.slot", "verein.page.slotDesc")
    {
      Category = "design",
      IconSvg = "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"/><path d=\"M7 9h10M7 13h6\"/>",
      Fields = [new("slot", "verein.page.slotField", FieldKind.Select)
      {
        // The option values are built as v.Role + "." + v.Name, exactly the string IsHtml compares
        // against and the key SlotAsync looks up in the page scope. All three must keep this
        // format. Only HTML rows are offered, so "area.title" cannot be chosen here. A stored
        // value that later disappears from Vars is no longer accepted by IsHtml, and the block
        // then renders empty.
        Options = Vars.Where(v => v.Html).Select(v => new FieldOption(v.Role + "." + v.Name, v.Label)).ToList(),
        Help = "verein.page.slotHelp"
      }]
    }, SlotAsync);
  }

  /// <summary>Die Layout-Vorgabe einer Rolle: ihr großes Stück, wie jeder Baustein bearbeitbar.</summary>
  private static PageBlockSeed Slot(string name) =>
    new(SlotBlock) { Data = new Dictionary<string, string> { ["slot"] = name } };

  /// <summary>Druckt das Stück, auf das der Baustein zeigt — aus den Werten dieser Seite. Zeigt er auf nichts Druckbares
  /// (gewähltes Feld gelöscht, etwa), kommt ein leerer Baustein: die Seite soll nicht von einem hässlichen Hinweis leben.</summary>
  private static Task<PluginResult> SlotAsync(IPluginContext ctx, CancellationToken ct)
  {
    // A null Block, or a missing "slot" field, becomes an empty string. An empty string never
    // matches a "role.name" key, so the first check below rejects it. Trim removes surrounding
    // whitespace from the stored choice before the exact, case-sensitive comparison in IsHtml.
    var slot = (ctx.Block?.Get("slot") ?? "").Trim();
    // Three conditions must hold, in this order, before anything is printed. The choice must be a
    // listed HTML variable: "area.title" fails here even though the page has that value. The page
    // scope must hold that exact "role.name" key: on a sign-in page, "area.me_html" is absent. The
    // value must not be blank. Any failure returns an empty fragment rather than a message. The
    // IsHtml check comes first, so a plain-text value is never written out as markup.
    if (!IsHtml(slot) || !ctx.PageScope.TryGetValue(slot, out var html) || string.IsNullOrWhiteSpace(html))
      return Task.FromResult(PluginResult.Fragment(""));

    // Ein ganzes Seitenstück (.page_html) bringt sein Aussehen schon mit und kommt unverändert.
    if (slot.EndsWith(".page_html", StringComparison.Ordinal))
      return Task.FromResult(PluginResult.Fragment(html));

    // Die übrigen Stücke tragen ihre Farben und ihre Haltung nicht selbst — sie bekommen hier die Regeln
    // des Mitglieder-Bereichs mit.
    var look = "<style>.vm{--vm-accent:var(--verein-accent,var(--accent,#8a1f33));--vm-line:var(--line,rgba(0,0,0,.1));"
      + "--vm-soft:var(--bg-alt,#f6f3ee);--vm-muted:var(--muted,#6b6b6b);--vm-surface:var(--verein-surface,var(--bg,#fff))}\r\n"
      + ".vm .vm-kicker{font-size:12.5px;font-weight:700;letter-spacing:.14em;text-transform:uppercase;color:var(--vm-accent);margin:0 0 6px}\r\n"
      + ".vm .vm-head{display:flex;justify-content:space-between;align-items:flex-end;gap:16px;flex-wrap:wrap;margin-bottom:22px}\r\n"
      + ".vm .vm-head h1{overflow-wrap:anywhere}\r\n"
      + ".vm .vm-head h1{margin:0;font-size:clamp(1.7rem,3vw,2.3rem)}\r\n"
      + ".vm .vm-me{display:inline-flex;align-items:center;gap:10px;color:inherit;font-size:14px;font-weight:600;text-decoration:none;"
      + "padding:4px 12px 4px 4px;border:1px solid var(--vm-line);border-radius:999px;background:var(--vm-surface)}\r\n"
      + "@media (max-width:600px){.vm .vm-club{display:none}.vm .vm-head{flex-wrap:nowrap;align-items:center}.vm .vm-me>span:not(.vm-avatar){display:none}.vm .vm-me{padding:3px}"
      + ".vm .vm-hint{padding:18px}.vm .vm-hint-icon{display:none}}\r\n"
      + ".vm .vm-kicker a{color:inherit;text-decoration:none}.vm .vm-kicker a:hover{text-decoration:underline}\r\n"
      + ".vm .vm-main{display:grid;gap:22px}\r\n"
      + ".vm .vm-hint{display:flex;gap:16px;align-items:flex-start;padding:20px 22px;border-radius:18px;background:linear-gradient(135deg,var(--vm-accent),color-mix(in srgb,var(--vm-accent) 70%,#000));"
      + "color:#fff;box-shadow:0 12px 30px color-mix(in srgb,var(--vm-accent) 30%,transparent)}\r\n"
      + ".vm .vm-hint-icon{flex:none;width:52px;height:52px;border-radius:50%;background:rgba(255,255,255,.18);display:grid;place-items:center;font-size:26px}\r\n"
      + ".vm .vm-hint strong{font-size:1.2rem;display:block;margin-bottom:4px}.vm .vm-hint p{margin:0 0 12px;opacity:.92}\r\n"
      + ".vm .vm-hint .vm-btn{background:#fff;color:var(--vm-accent);border-color:#fff}.vm .vm-hint .vm-btn.ghost{background:transparent;color:#fff;border-color:rgba(255,255,255,.7)}\r\n"
      + ".vm .vm-up{display:grid;gap:14px}\r\n"
      + ".vm .vm-up-drop{position:relative;display:grid;justify-items:center;gap:6px;padding:30px 16px;border:2px dashed color-mix(in srgb,var(--vm-accent) 45%,transparent);border-radius:18px;background:color-mix(in srgb,var(--vm-accent) 6%,var(--vm-surface));cursor:pointer;text-align:center}\r\n"
      + ".vm .vm-up-drop:hover{background:color-mix(in srgb,var(--vm-accent) 11%,var(--vm-surface))}\r\n"
      + ".vm .vm-up-drop input{position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%}\r\n"
      + ".vm .vm-up-big{display:inline-flex;align-items:center;gap:10px;padding:14px 26px;border-radius:999px;background:var(--vm-accent);color:#fff;font-weight:700;font-size:1.1rem}\r\n"
      + ".vm .vm-up-big .ti{font-size:24px}.vm .vm-up-drop small{color:var(--vm-muted)}\r\n"
      + ".vm .vm-up-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(96px,1fr));gap:8px}.vm .vm-up-tiles:empty{display:none}\r\n"
      + ".vm .vm-up-tile{position:relative;aspect-ratio:1;border-radius:12px;overflow:hidden;background:var(--vm-soft);display:grid;place-items:center}\r\n"
      + ".vm .vm-up-tile img{width:100%;height:100%;object-fit:cover;opacity:.55;transition:opacity .3s}\r\n"
      + ".vm .vm-up-tile.ok img{opacity:1}\r\n"
      + ".vm .vm-up-tile.ok::after{content:\"✓\";position:absolute;right:6px;top:6px;width:24px;height:24px;border-radius:50%;background:#1e8e3e;color:#fff;display:grid;place-items:center;font-weight:700;font-size:14px}\r\n"
      + ".vm .vm-up-tile.bad{outline:3px solid #c62828}\r\n"
      + ".vm .vm-up-name{font-size:12px;padding:6px;word-break:break-all;text-align:center}\r\n"
      + ".vm .vm-up-bar{position:absolute;left:8px;right:8px;bottom:8px;height:6px;border-radius:9px;background:rgba(255,255,255,.75);overflow:hidden}\r\n"
      + ".vm .vm-up-bar b{display:block;height:100%;width:0;background:var(--vm-accent);transition:width .2s}\r\n"
      + ".vm .vm-up-tile.ok .vm-up-bar{display:none}\r\n"
      + ".vm .vm-up-err{position:absolute;inset:auto 0 0 0;background:rgba(198,40,40,.92);color:#fff;font-size:11px;padding:4px 6px;line-height:1.2}\r\n"
      + ".vm .vm-up-status{margin:0;font-weight:600}.vm .vm-up-status:empty{display:none}\r\n"
      + ".vm .vm-up-more summary{cursor:pointer;color:var(--vm-muted);font-size:14px}.vm .vm-up-more[open]{display:grid;gap:10px}\r\n"
      + ".vm .vm-up-event h2{margin:0 0 4px}.vm .vm-up-event p{margin:0}\r\n"
      + ".vm .small{font-size:13px}\r\n"
      + ".vm .vm-count{margin-left:auto;background:#d97706;color:#fff;border-radius:999px;font-size:12px;padding:1px 8px;font-weight:700}\r\n"
      + ".vm .vm-main{display:flex;flex-direction:column;gap:18px;min-width:0}\r\n"
      + ".vm .vm-card{background:var(--vm-surface);border:1px solid var(--vm-line);border-radius:16px;padding:22px 24px;box-shadow:0 8px 24px rgba(0,0,0,.04)}\r\n"
      + ".vm .vm-card h2{display:flex;align-items:center;gap:8px;font-size:1.25rem;margin:0 0 14px}\r\n"
      + ".vm .vm-card h2 .ti{color:var(--vm-accent)}\r\n"
      + ".vm .vm-grid2{display:grid;grid-template-columns:1fr 1fr;gap:18px}\r\n"
      + ".vm .vm-back{margin:0 0 14px}.vm .vm-back a{text-decoration:none}\r\n"
      + ".vm .vm-event-page{display:grid;gap:14px;max-width:760px}.vm .vm-event-page.is-cancelled h1{text-decoration:line-through;opacity:.7}\r\n"
      + ".vm .vm-event-head{display:flex;gap:18px;align-items:center}.vm .vm-event-head h1{margin:0;font-size:clamp(1.6rem,3vw,2.2rem)}\r\n"
      + ".vm .vm-date.big{width:84px;padding:12px 0}.vm .vm-date.big b{font-size:2rem}\r\n"
      + ".vm .vm-tiles{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:12px}\r\n"
      + ".vm .vm-tile{display:grid;gap:4px;padding:16px;border-radius:16px;background:var(--vm-surface);border:1px solid var(--vm-line);color:inherit;text-decoration:none;box-shadow:0 6px 18px rgba(0,0,0,.04);transition:transform .15s,box-shadow .15s}\r\n"
      + ".vm .vm-tile:hover{transform:translateY(-2px);box-shadow:0 10px 24px rgba(0,0,0,.08)}\r\n"
      + ".vm .vm-tile .ti{font-size:26px;color:var(--vm-accent)}\r\n"
      + ".vm .vm-tile strong{font-size:1rem}.vm .vm-tile small{color:var(--vm-muted);font-size:13px}\r\n"
      + ".vm .vm-tile.hot{border-color:var(--vm-accent);background:color-mix(in srgb,var(--vm-accent) 7%,var(--vm-surface))}.vm .vm-tile.hot small{color:var(--vm-accent);font-weight:600}\r\n"
      + ".vm .vm-search{display:flex;align-items:center;gap:10px;padding:10px 14px;border:1px solid var(--vm-line);border-radius:12px;background:var(--vm-surface)}\r\n"
      + ".vm .vm-search input{border:0;outline:0;font:inherit;color:inherit;flex:1;background:transparent}\r\n"
      + ".vm .vm-person[hidden]{display:none}\r\n"
      + "@media (max-width:600px){.vm .vm-tiles{grid-template-columns:1fr 1fr}.vm .vm-grid2{grid-template-columns:1fr}}\r\n"
      + ".vm .vm-lead{margin:0;color:var(--vm-muted)}\r\n"
      + ".vm .vm-muted{color:var(--vm-muted);font-size:14.5px}\r\n"
      + ".vm .vm-empty{padding:28px;text-align:center;color:var(--vm-muted);background:var(--vm-soft);border-radius:14px}\r\n"
      + ".vm .vm-ok,.vm .vm-err{padding:12px 16px;border-radius:12px;font-weight:500}\r\n"
      + ".vm .vm-ok{background:#e9f6ec;color:#1e6b34}\r\n"
      + ".vm .vm-err{background:#fdecec;color:#9b1c1c}\r\n"
      + ".vm .vm-list{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:8px}\r\n"
      + ".vm .vm-list a{display:flex;flex-direction:column;padding:10px 12px;border-radius:10px;background:var(--vm-soft);text-decoration:none;color:inherit}\r\n"
      + ".vm .vm-list a span{font-size:14px;color:var(--vm-muted)}\r\n"
      + ".vm .vm-rows{display:flex;flex-direction:column;gap:8px}\r\n"
      + ".vm .vm-row{display:flex;align-items:center;justify-content:space-between;gap:12px;padding:12px 14px;border:1px solid var(--vm-line);border-radius:12px;text-decoration:none;color:inherit;background:var(--vm-surface)}\r\n"
      + ".vm .vm-row:hover{border-color:var(--vm-accent)}\r\n"
      + ".vm .vm-row-main{display:flex;flex-direction:column;min-width:0}\r\n"
      + ".vm .vm-row-main small{color:var(--vm-muted)}\r\n"
      + ".vm .vm-badge{display:inline-block;padding:3px 10px;border-radius:999px;font-size:12.5px;font-weight:600;background:var(--vm-soft);color:var(--vm-muted);white-space:nowrap}\r\n"
      + ".vm .vm-badge.ok{background:#e9f6ec;color:#1e6b34}.vm .vm-badge.warn{background:#fff4e0;color:#8a5300}.vm .vm-badge.err{background:#fdecec;color:#9b1c1c}\r\n"
      + ".vm .vm-btn{display:inline-flex;align-items:center;gap:8px;padding:11px 18px;border-radius:var(--btn-radius,10px);border:2px solid var(--vm-accent);background:var(--vm-accent);color:#fff;font-weight:600;cursor:pointer;text-decoration:none;font:inherit;font-weight:600}\r\n"
      + ".vm .vm-btn.ghost{background:transparent;color:var(--vm-accent)}\r\n"
      + ".vm .vm-btn.small{padding:6px 12px;font-size:14px}\r\n"
      + ".vm .vm-link-btn{background:none;border:0;color:var(--vm-muted);cursor:pointer;padding:2px 6px;font-size:16px}\r\n"
      + ".vm .vm-link-btn:hover{color:#9b1c1c}\r\n"
      + ".vm .vm-inline{display:inline}\r\n"
      + ".vm .vm-form{display:flex;flex-direction:column;gap:14px}\r\n"
      + ".vm .vm-field{display:flex;flex-direction:column;gap:6px;font-weight:500}\r\n"
      + ".vm .vm-field small{font-weight:400;color:var(--vm-muted)}\r\n"
      + ".vm .vm-field input,.vm .vm-field select,.vm .vm-field textarea{padding:11px 13px;border:1px solid rgba(0,0,0,.18);border-radius:10px;font:inherit;color:inherit;background:var(--vm-surface)}\r\n"
      + ".vm .vm-check{display:flex;gap:10px;align-items:flex-start}\r\n"
      + ".vm .vm-check input{width:18px;height:18px;margin-top:3px;accent-color:var(--vm-accent)}\r\n"
      + ".vm .vm-row2{display:grid;grid-template-columns:1fr 1fr;gap:14px}\r\n"
      + ".vm .vm-actions{display:flex;gap:10px;flex-wrap:wrap}\r\n"
      + ".vm .vm-login{max-width:460px;margin:20px auto}\r\n"
      + ".vm .vm-login h1{margin:0 0 10px}\r\n"
      + ".vm .vm-text p{margin:0 0 12px;line-height:1.7}\r\n"
      + ".vm .vm-doc{font-size:16.5px}\r\n"
      + ".vm .vm-facts{display:grid;grid-template-columns:auto 1fr;gap:6px 18px;margin:0 0 14px}\r\n"
      + ".vm .vm-plan th{width:110px;font-variant-numeric:tabular-nums;color:var(--vm-accent);font-size:16px}\r\n"
      + ".vm .vm-facts dt{color:var(--vm-muted)}.vm .vm-facts dd{margin:0;font-weight:500}\r\n"
      + ".vm .vm-rsvp{display:flex;gap:10px;align-items:center;flex-wrap:wrap;margin-top:12px;padding-top:14px;border-top:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-rsvp span{font-weight:600;margin-right:6px}\r\n"
      + ".vm .vm-reply-row{border:1px solid var(--vm-line);border-radius:12px;padding:12px 14px;margin:0 0 12px;display:grid;gap:10px}\r\n"
      + ".vm .vm-reply-row legend{font-weight:700;padding:0 6px}\r\n"
      + ".vm .vm-choice{display:flex;flex-wrap:wrap;gap:8px}\r\n"
      + ".vm .vm-choice label{display:inline-flex;align-items:center;gap:6px;border:1px solid var(--vm-line);border-radius:999px;padding:8px 14px;cursor:pointer}\r\n"
      + ".vm .vm-choice input{accent-color:var(--vm-accent)}\r\n"
      + ".vm .vm-choice label:has(input:checked){border-color:var(--vm-accent);background:var(--vm-soft);font-weight:600}\r\n"
      + ".vm .vm-table{width:100%;border-collapse:collapse;font-size:15px}\r\n"
      + ".vm .vm-table th,.vm .vm-table td{padding:9px 10px;border-bottom:1px solid var(--vm-line);text-align:left;vertical-align:top}\r\n"
      + ".vm .vm-table th{font-size:13px;color:var(--vm-muted);font-weight:600}\r\n"
      + ".vm .vm-tabs{display:flex;gap:6px}\r\n"
      + ".vm .vm-tabs a{padding:8px 16px;border-radius:999px;text-decoration:none;color:inherit;background:var(--vm-soft);font-weight:600}\r\n"
      + ".vm .vm-tabs a.on{background:var(--vm-accent);color:#fff}\r\n"
      + ".vm .vm-thumbs{display:grid;grid-template-columns:repeat(auto-fill,minmax(120px,1fr));gap:10px}\r\n"
      + ".vm .vm-gallery{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:14px}\r\n"
      + ".vm .vm-gallery figure{margin:0}\r\n"
      + ".vm .vm-gallery figcaption{font-size:13px;color:var(--vm-muted);margin-top:6px;display:flex;align-items:center;gap:4px;flex-wrap:wrap}\r\n"
      + ".vm .vm-thumb{display:block;position:relative;border-radius:12px;overflow:hidden;background:var(--vm-soft);aspect-ratio:1;text-decoration:none;color:inherit}\r\n"
      + ".vm .vm-thumb img{width:100%;height:100%;object-fit:cover;display:block}\r\n"
      + ".vm .vm-thumb span{position:absolute;left:0;right:0;bottom:0;padding:6px 8px;font-size:12.5px;color:#fff;background:linear-gradient(transparent,rgba(0,0,0,.65));white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\r\n"
      + ".vm .vm-thumb.file{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:8px}\r\n"
      + ".vm .vm-thumb.file .ti{font-size:34px;color:var(--vm-accent)}\r\n"
      + ".vm .vm-thumb.file span{position:static;background:none;color:inherit;text-align:center;white-space:normal}\r\n"
      + ".vm .vm-people{display:grid;grid-template-columns:repeat(auto-fill,minmax(240px,1fr));gap:12px}\r\n"
      + ".vm .vm-person{display:flex;gap:12px;align-items:flex-start;padding:12px;border:1px solid var(--vm-line);border-radius:12px}\r\n"
      + ".vm .vm-person>span:last-child{display:flex;flex-direction:column;min-width:0}\r\n"
      + ".vm .vm-person small{color:var(--vm-muted)}\r\n"
      + ".vm .vm-person a{font-size:14px;overflow:hidden;text-overflow:ellipsis}\r\n"
      + ".vm .vm-avatar{flex:none;width:42px;height:42px;border-radius:50%;display:grid;place-items:center;background:var(--vm-accent);color:#fff;font-weight:700;overflow:hidden}\r\n"
      + ".vm .vm-avatar img{width:100%;height:100%;object-fit:cover;display:block}\r\n"
      + ".vm .vm-photo-row{display:flex;gap:18px;align-items:center;flex-wrap:wrap}.vm .vm-photo-row form{flex:1;min-width:220px}\r\n"
      + ".vm .vm-details summary{display:flex;align-items:center;gap:14px;cursor:pointer;list-style:none}\r\n"
      + ".vm .vm-details summary::-webkit-details-marker{display:none}\r\n"
      + ".vm .vm-details summary strong{flex:1}\r\n"
      + ".vm .vm-progress{width:140px;height:8px;border-radius:99px;background:var(--vm-soft);overflow:hidden}\r\n"
      + ".vm .vm-progress span{display:block;height:100%;background:var(--vm-accent)}\r\n"
      + ".vm .vm-details[open] summary{margin-bottom:12px}\r\n"
      + ".vm .vm-progress.big{width:100%;height:12px;margin:4px 0}\r\n"
      + ".vm .vm-progress-text{margin:6px 0 0;font-size:14px;color:var(--vm-muted)}\r\n"
      + ".vm .vm-chips-row{display:flex;flex-wrap:wrap;gap:8px}\r\n"
      + ".vm .vm-chips-row a{padding:6px 12px;border-radius:999px;background:var(--vm-soft);text-decoration:none;color:inherit;font-size:14px}\r\n"
      + ".vm .vm-chips-row a.on{background:var(--vm-accent);color:#fff}\r\n"
      + ".vm-events{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:12px}\r\n"
      + ".vm-events li{display:flex;gap:16px;align-items:flex-start}\r\n"
      + ".vm-events li.is-cancelled .vm-ev strong{text-decoration:line-through}\r\n"
      + ".vm-date{flex:none;width:64px;border-radius:12px;background:var(--verein-accent,var(--accent,#8a1f33));color:#fff;text-align:center;padding:8px 4px;line-height:1.05}\r\n"
      + ".vm-date b{display:block;font-size:1.6rem;line-height:1;margin-bottom:3px;font-family:var(--font-head,inherit);font-variant-numeric:lining-nums}\r\n"
      + ".vm-date small{display:block;text-transform:uppercase;font-size:12px;letter-spacing:.08em;font-weight:700}\r\n"
      + ".vm-date em{display:block;font-style:normal;font-size:11.5px;opacity:.85;margin-top:2px}\r\n"
      + ".vm-ev{display:flex;flex-direction:column;gap:3px;min-width:0}\r\n"
      + ".vm-ev strong{font-size:1.1rem}\r\n"
      + ".vm-ev small{color:var(--muted,#6b6b6b)}\r\n"
      + ".vm-ev-text{font-size:15px}\r\n"
      + ".vm-ev>.vm-badge{align-self:flex-start}\r\n"
      + ".vm-ev a{font-weight:600;color:var(--verein-accent,var(--accent,#8a1f33))}\r\n"
      + ".vm-badge{display:inline-block;padding:2px 9px;border-radius:999px;font-size:12px;font-weight:600;background:#eee;color:#555}\r\n"
      + ".vm-badge.err{background:#fdecec;color:#9b1c1c}\r\n"
      + ".verein-events .vm-events{max-width:820px;margin:0 auto}\r\n"
      + ".verein-events.cards .vm-events{max-width:none;display:grid;grid-template-columns:repeat(auto-fill,minmax(260px,1fr));gap:16px}\r\n"
      + ".verein-events.cards .vm-events li{background:var(--verein-surface,var(--bg,#fff));border:1px solid var(--line,rgba(0,0,0,.1));border-radius:16px;padding:16px;box-shadow:0 8px 22px rgba(0,0,0,.05)}\r\n"
      + ".verein-events .verein-more{text-align:center;margin-top:22px}\r\n"
      + "@media (max-width:860px){\r\n"
      + " .vm .vm-grid2,.vm .vm-row2{grid-template-columns:1fr}\r\n"
      + " .vm .vm-card{padding:18px 16px}\r\n"
      + " .vm .vm-progress{width:70px}\r\n"
      + "}\r\n"
      + "/* The member area's schedule (VereinPublic.AgendaAsync): month headings, one line per date, the answer at the right. */\r\n"
      + ".vm .vm-agenda{display:flex;flex-direction:column}\r\n"
      + ".vm .vm-agenda-month{margin:20px 0 4px;font-size:12.5px;font-weight:700;letter-spacing:.08em;text-transform:uppercase;color:var(--vm-muted)}\r\n"
      + ".vm .vm-agenda-month:first-child{margin-top:2px}\r\n"
      + ".vm .vm-agenda-row{display:flex;align-items:center;gap:14px;padding:10px 0;border-top:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-agenda-month+.vm-agenda-row{border-top:0}\r\n"
      + ".vm .vm-agenda-main{flex:1 1 auto;min-width:0;display:flex;align-items:center;gap:14px;color:inherit;text-decoration:none}\r\n"
      + ".vm .vm-agenda-main:hover strong{color:var(--vm-accent)}\r\n"
      + ".vm .vm-date.sm{width:50px;padding:6px 2px;border-radius:10px}\r\n"
      + ".vm .vm-date.sm b{font-size:1.3rem}\r\n"
      + ".vm .vm-date.sm em{font-size:11px;margin-top:1px}\r\n"
      + ".vm .vm-agenda-text{display:flex;flex-direction:column;gap:1px;min-width:0}\r\n"
      + ".vm .vm-agenda-text strong{font-size:1rem;line-height:1.3}\r\n"
      + ".vm .vm-agenda-text strong .ti{color:var(--vm-muted);font-size:.95em;vertical-align:-1px}\r\n"
      + ".vm .vm-agenda-text small{color:var(--vm-muted);font-size:13.5px;line-height:1.4;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\r\n"
      + ".vm .vm-agenda-desc{font-size:13px!important;opacity:.85}\r\n"
      + ".vm .vm-agenda-row.is-cancelled .vm-agenda-text strong{text-decoration:line-through;opacity:.65}\r\n"
      + ".vm .vm-agenda-row.is-cancelled .vm-date{opacity:.45}\r\n"
      + ".vm .vm-agenda-side{flex:none;display:flex;align-items:center;gap:8px;flex-wrap:wrap;justify-content:flex-end}\r\n"
      + ".vm .vm-agenda-side a.vm-badge{text-decoration:none}\r\n"
      + ".vm .vm-quick{display:inline-flex;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface)}\r\n"
      + ".vm .vm-pick{border:0;background:transparent;padding:7px 13px;font:inherit;font-size:13.5px;font-weight:600;color:var(--vm-muted);cursor:pointer;display:inline-flex;align-items:center;gap:4px;white-space:nowrap}\r\n"
      + ".vm .vm-pick+.vm-pick{border-left:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-pick:hover{background:var(--vm-soft);color:inherit}\r\n"
      + ".vm .vm-pick.yes.on{background:#1e7a3c;color:#fff}\r\n"
      + ".vm .vm-pick.no.on{background:#6b6b6b;color:#fff}\r\n"
      + ".vm .vm-quick.is-busy{opacity:.6;pointer-events:none}\r\n"
      + ".vm .vm-agenda-more{margin:12px 0 0;font-weight:600}\r\n"
      + ".vm .vm-agenda-more a{color:var(--vm-accent);text-decoration:none}\r\n"
      + "@media (max-width:640px){\r\n"
      + " .vm .vm-agenda-row{flex-wrap:wrap;gap:8px 12px}\r\n"
      + " .vm .vm-agenda-main{gap:12px}\r\n"
      + " .vm .vm-agenda-side{width:100%;justify-content:flex-start;padding-left:62px}\r\n"
      + " .vm .vm-agenda-text strong{white-space:normal}\r\n"
      + " .vm .vm-pick{padding:9px 14px}\r\n"
      + "}\r\n"
      + "/* last, so it wins over the rules above: the head's picture keeps its size, the hint loses its icon on a phone */\r\n"
      + ".vm .vm-me{flex:none}.vm .vm-tile{align-content:start}\r\n"
      + "@media (max-width:600px){.vm .vm-hint .vm-hint-icon{display:none}.vm .vm-head h1{font-size:1.6rem}}\r\n"
      + "/* ---- the member area on a phone ---- */\r\n"
      + "/* a field never sticks out of its card: its padding and border are part of its width */\r\n"
      + ".vm input,.vm select,.vm textarea,.vm button{box-sizing:border-box;max-width:100%}\r\n"
      + ".vm .vm-head h1{overflow-wrap:break-word;hyphens:auto}\r\n"
      + "/* an answer is one segmented row: Dabei | Vielleicht | Nicht dabei */\r\n"
      + ".vm .vm-reply-row{border:1px solid var(--vm-line);border-radius:12px;padding:10px 12px;margin:0 0 10px;display:grid;grid-template-columns:minmax(0,1fr) auto;align-items:center;gap:8px 12px}\r\n"
      + ".vm .vm-reply-name{font-weight:700}\r\n"
      + ".vm .vm-choice{display:inline-flex;flex-wrap:nowrap;gap:0;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface);max-width:100%}\r\n"
      + ".vm .vm-choice label{position:relative;flex:1 1 auto;justify-content:center;border:0;border-radius:0;padding:8px 14px;white-space:nowrap;gap:0;font-size:14.5px}\r\n"
      + ".vm .vm-choice label+label{border-left:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-choice input{position:absolute;opacity:0;pointer-events:none}\r\n"
      + ".vm .vm-choice label:has(input:checked){background:var(--vm-accent);color:#fff;font-weight:600}\r\n"
      + ".vm .vm-choice label:has(input:focus-visible){box-shadow:inset 0 0 0 2px var(--vm-accent)}\r\n"
      + ".vm .vm-reply-row .vm-note{grid-column:1/-1;padding:7px 11px;font-size:14px;border:1px solid var(--vm-line);border-radius:9px;width:100%}\r\n"
      + "/* the board's view of the answers: folded groups, names in columns */\r\n"
      + ".vm .vm-group{border-top:1px solid var(--vm-line);padding:8px 0}\r\n"
      + ".vm .vm-group summary{cursor:pointer;font-weight:600;display:flex;align-items:center;gap:8px}\r\n"
      + ".vm .vm-names{list-style:none;margin:8px 0 4px;padding:0;columns:2 220px;column-gap:24px;font-size:14.5px}\r\n"
      + ".vm .vm-names li{break-inside:avoid;padding:2px 0}\r\n"
      + ".vm .vm-names small{color:var(--vm-muted)}\r\n"
      + "/* a meeting's answer */\r\n"
      + ".vm .vm-rsvp{display:flex;align-items:center;gap:10px;flex-wrap:wrap}\r\n"
      + ".vm .vm-seg{display:inline-flex;border:1px solid var(--vm-line);border-radius:999px;overflow:hidden;background:var(--vm-surface)}\r\n"
      + ".vm .vm-seg .vm-pick+.vm-pick{border-left:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-seg .vm-pick.on:not(.yes):not(.no){background:var(--vm-accent);color:#fff}\r\n"
      + "/* the member list: one line per person, the rest folds out */\r\n"
      + ".vm .vm-people{gap:10px;grid-template-columns:repeat(auto-fill,minmax(300px,1fr))}\r\n"
      + ".vm details.vm-person{display:block;padding:0;border:1px solid var(--vm-line);border-radius:12px;background:var(--vm-surface)}\r\n"
      + ".vm details.vm-person summary{display:flex;align-items:center;gap:12px;padding:10px 12px;cursor:pointer;list-style:none}\r\n"
      + ".vm details.vm-person summary::-webkit-details-marker{display:none}\r\n"
      + ".vm .vm-person-main{display:flex;flex-direction:column;min-width:0;flex:1 1 auto}\r\n"
      + "/* a name breaks between words (a card is wide enough for \"Mustermann\"); the roles may take two lines instead of being cut to \"Mitglied, Kas…\" */\r\n"
      + ".vm .vm-person-main strong{overflow-wrap:break-word;line-height:1.3}\r\n"
      + ".vm .vm-person-main small{display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden;line-height:1.35}\r\n"
      + ".vm .vm-person-acts{display:flex;gap:6px;flex:none}\r\n"
      + ".vm .vm-icon-btn{display:inline-grid;place-items:center;width:38px;height:38px;border-radius:50%;border:1px solid var(--vm-line);color:var(--vm-accent);background:var(--vm-surface);text-decoration:none;font-size:18px}\r\n"
      + ".vm .vm-icon-btn:hover{background:var(--vm-soft)}\r\n"
      + ".vm .vm-person-more{display:flex;flex-direction:column;gap:3px;padding:0 12px 12px 64px;font-size:14px}\r\n"
      + ".vm .vm-person-more small{color:var(--vm-muted)}\r\n"
      + "@media (max-width:600px){\r\n"
      + " .vm .vm-tiles{grid-template-columns:repeat(3,minmax(0,1fr));gap:8px}\r\n"
      + " .vm .vm-tile{padding:12px 6px;justify-items:center;text-align:center;gap:4px;border-radius:14px}\r\n"
      + " .vm .vm-tile .ti{font-size:24px}\r\n"
      + " .vm .vm-tile strong{font-size:12.5px;line-height:1.25}\r\n"
      + " .vm .vm-tile small{display:none}\r\n"
      + " .vm .vm-tile.hot small{display:block;font-size:11px}\r\n"
      + " .vm .vm-todo.is-empty{display:none}\r\n"
      + " .vm .vm-reply-row{grid-template-columns:1fr}\r\n"
      + " .vm .vm-choice{display:flex;width:100%}\r\n"
      + " .vm .vm-choice label{padding:9px 6px}\r\n"
      + " .vm .vm-rsvp .vm-seg{display:flex;width:100%}\r\n"
      + " .vm .vm-rsvp .vm-pick{flex:1;justify-content:center}\r\n"
      + " .vm .vm-people{grid-template-columns:1fr;gap:8px}\r\n"
      + " .vm .vm-person-more{padding-left:12px}\r\n"
      + "}\r\n"
      + "/* a long word (an e-mail address, a name) may not widen its column — it made the profile's card and the member list wider than the phone */\r\n"
      + ".vm .vm-grid2>*,.vm .vm-row2>*,.vm .vm-people>*,.vm .vm-main>*{min-width:0}\r\n"
      + ".vm .vm-facts dd,.vm .vm-person-more a{overflow-wrap:break-word;min-width:0}\r\n"
      + ".vm .vm-reply h3{margin-top:22px}\r\n"
      + "/* the calendar (/mitglied/kalender): a month grid on a wide screen, the list on a phone — both from the site's own variables */\r\n"
      + ".vm .vm-cal{display:grid;gap:16px}\r\n"
      + ".vm .vm-cal-head{display:flex;justify-content:space-between;align-items:center;gap:12px;flex-wrap:wrap}\r\n"
      + ".vm .vm-cal-nav{display:flex;align-items:center;gap:8px}.vm .vm-cal-nav h2{margin:0 6px;font-size:1.35rem;min-width:9em;text-align:center}\r\n"
      + ".vm .vm-cal-grid{border:1px solid var(--vm-line);border-radius:14px;overflow:hidden;background:var(--vm-surface)}\r\n"
      + ".vm .vm-cal-row{display:grid;grid-template-columns:repeat(7,minmax(0,1fr))}\r\n"
      + ".vm .vm-cal-row+.vm-cal-row{border-top:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-cal-dow span{padding:8px;font-size:12.5px;font-weight:700;text-transform:uppercase;letter-spacing:.06em;color:var(--vm-muted);text-align:center;background:var(--vm-soft)}\r\n"
      + ".vm .vm-cal-day{min-height:96px;padding:6px;display:flex;flex-direction:column;gap:3px;min-width:0}\r\n"
      + ".vm .vm-cal-day+.vm-cal-day{border-left:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-cal-day.out{background:var(--vm-soft)}.vm .vm-cal-day.out .vm-cal-num{opacity:.5}\r\n"
      + ".vm .vm-cal-num{font-size:13px;font-weight:700;width:26px;height:26px;display:grid;place-items:center;border-radius:50%}\r\n"
      + ".vm .vm-cal-day.today .vm-cal-num{background:var(--vm-accent);color:#fff}\r\n"
      + ".vm .vm-cal-item{display:block;font-size:12.5px;line-height:1.3;padding:3px 6px;border-radius:7px;text-decoration:none;color:inherit;background:color-mix(in srgb,var(--vm-accent) 10%,var(--vm-surface));white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\r\n"
      + ".vm .vm-cal-item:hover{background:color-mix(in srgb,var(--vm-accent) 18%,var(--vm-surface))}\r\n"
      + ".vm .vm-cal-item .ti{color:var(--vm-accent)}\r\n"
      + ".vm .vm-cal-item.t-sitzungen{background:var(--vm-soft)}\r\n"
      + ".vm .vm-cal-item.t-geburtstage,.vm .vm-cal-item.t-eintritte{background:transparent;border:1px dashed var(--vm-line)}\r\n"
      + ".vm .vm-cal-item.is-round{border-color:var(--vm-accent);font-weight:600}\r\n"
      + ".vm .vm-cal-item.is-cancelled{text-decoration:line-through;opacity:.65}\r\n"
      + ".vm .vm-cal-list:not(.is-list){display:none}\r\n"
      + ".vm .vm-agenda-text .ti{color:var(--vm-accent)}\r\n"
      + "@media (max-width:700px){.vm .vm-cal-grid{display:none}.vm .vm-cal-list:not(.is-list){display:block}.vm .vm-cal-nav h2{min-width:0;font-size:1.15rem}}\r\n"
      + "/* a piece of the member area placed by the block \"Verein: Baustein\" on a page the editors laid out */\r\n"
      + ".vm.verein-slot{display:grid;gap:18px}\r\n"
      + "/* the question before a step that cannot be taken back (AskScript) */\r\n"
      + ".vm .vm-dialog{border:0;border-radius:16px;padding:22px 24px;width:min(420px,calc(100vw - 32px));background:var(--vm-surface);color:inherit;box-shadow:0 20px 60px rgba(0,0,0,.25)}\r\n"
      + ".vm .vm-dialog::backdrop{background:rgba(0,0,0,.45)}.vm .vm-dialog p{margin:0 0 18px}.vm .vm-dialog .vm-actions{justify-content:flex-end}\r\n"
      + "/* on a phone: the trash button is a finger's size, and the material list is two lines per file instead of six columns */\r\n"
      + "@media (pointer:coarse),(max-width:600px){.vm .vm-link-btn:has(> .ti){display:inline-flex;align-items:center;justify-content:center;min-width:40px;min-height:40px;padding:0 8px}}\r\n"
      + "@media (max-width:600px){.vm .vm-files thead{display:none}.vm .vm-files,.vm .vm-files tbody{display:block}.vm .vm-files tr{display:flex;flex-wrap:wrap;align-items:center;padding:10px 0;border-bottom:1px solid var(--vm-line)}\r\n"
      + ".vm .vm-files td{display:inline;padding:0;border:0;font-size:13.5px;color:var(--vm-muted);min-width:0;overflow-wrap:anywhere}.vm .vm-files td:first-child{flex:1 1 calc(100% - 48px);font-size:15px;color:inherit}\r\n"
      + ".vm .vm-files td:last-child{order:1;flex:none}.vm .vm-files td:nth-child(n+2):not(:last-child){order:2}.vm .vm-files td:nth-child(n+3):not(:last-child)::before{content:\" · \"}}"
      + "</style><div class=\"vm verein-slot\">" + html + "</div>";

    // The finished fragment is the stylesheet followed by the piece inside a div with the classes
    // "vm verein-slot". The div is what makes all the ".vm ..." selectors match. The
    // ".vm.verein-slot" rule gives the placed pieces their grid gap. The custom properties fall
    // back through the site's own variables: --vm-accent tries --verein-accent, then --accent,
    // then a fixed colour. Each slot block carries its own copy of the stylesheet, so a page with
    // three non-page_html slot blocks holds three identical style elements.
    return Task.FromResult(PluginResult.Fragment(look));
  }

  /// <summary>Rendert eine Rolle mit den gegebenen Werten. Fehlt dem CMS die Schnittstelle dafür, kommt <c>null</c>.</summary>
  public static async Task<string?> RenderAsync(IPluginContext ctx, string role, IReadOnlyDictionary<string, string> values, CancellationToken ct)
  {
    // Lets other code render a whole role with real values instead of the editor's samples.
    // Callers must handle null, which means the host lacks the rendering API. The await sits
    // inside the try, so these two exception types are caught whether they come from calling
    // RenderCoreAsync or from the task it returns. Exceptions of any other type, including
    // cancellation through ct, propagate to the caller unchanged.
    try { return await RenderCoreAsync(ctx, role, values, ct); }
    catch (MissingMethodException) { return null; }
    catch (TypeLoadException) { return null; }
  }

  /// <summary>
  /// NoInlining keeps the reference to RenderPageAsync in this method, so a missing member is
  /// raised when this method is first called, inside RenderAsync's try. The values are passed
  /// through unchanged together with the role's HTML names. A role string not found in Vars
  /// produces an empty name list, so every value is then passed without any being named as HTML.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static Task<string> RenderCoreAsync(IPluginContext ctx, string role, IReadOnlyDictionary<string, string> values, CancellationToken ct) =>
    ctx.RenderPageAsync(role, new(values, HtmlNames(role)), ct);

  /// <summary>Stichprobenwerte für den Mitglieder-Bereich — gebaut über <c>VereinPublic.AreaValues</c> wie die echte Seite,
  /// nur mit einem Beispielnamen und einer Beispielkarte als Inhalt. Die Vorschau des Editors zeigt so keine Platzhalter,
  /// sondern die Seite so, wie sie aussehen soll.</summary>
  private static Dictionary<string, string> SampleArea(IPluginContext ctx)
  {
    // The translated sample name serves twice: as the member's full name, and (its first
    // space-separated word) as the first name.
    var name = ctx.T("verein.page.sampleName");
    // Translated label for the area page, passed as the title argument of AreaValues.
    var title = ctx.T("verein.pub.area");
    // Sample body for the preview: one card with a calendar icon, a translated heading and a
    // translated line of text. Only the translated strings pass through V.H before they are placed
    // in the markup. The surrounding tags are fixed literals, so this string is treated as HTML
    // and supplied as the area's content.
    var content = "<section class=\"vm-card\"><h2><i class=\"ti ti-calendar-event\"></i> " + V.H(ctx.T("verein.pub.upcoming"))
      + "</h2><p class=\"vm-muted\">" + V.H(ctx.T("verein.page.sampleText")) + "</p></section>";
    // Builds the preview values with the same AreaValues call the argument list describes: the
    // page label, the fixed page key "home", the sample name, and its first word as first name.
    // For example, a translation "Sample Name" gives "Sample"; a one-word name gives the whole
    // word; an empty name gives an empty string, since Split always returns at least one element.
    // The initials "EM" and the avatar span are fixed literals, independent of the translated
    // name. The false argument is passed as given.
    return VereinPublic.AreaValues(ctx, title, "home", name, name.Split(' ')[0], "EM", false, "<span class=\"vm-avatar\">EM</span>", content);
  }
}
