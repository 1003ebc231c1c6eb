/*
 * Renders social-media images of club events as self-contained SVG strings and builds the admin
 * page around them. BodyAsync reads its parameters from the form on POST or the query string on
 * GET, and filters stored events by date window, kind and visibility. It then either pages the
 * ticked events into list images, with normal or compact rows, or draws one event as a poster.
 * Season, List and Poster lay out their text and shapes and hand them to Frame, which adds the
 * background, the photo shade and the clip path that LogoBadge relies on. Photo and logo are
 * embedded as base64 data URLs, and an inline script turns each preview into a PNG at the format's
 * pixel size. DefaultSeason and NextFasnet supply the default date window.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Verein;

/// <summary>Social media images of upcoming events.</summary>
public static class VereinInstagram
{
    /// <summary>
    /// Setting keys read back through ctx.Settings.Get; Declare registers each one, so renaming a
    /// key here changes which stored value is found.
    /// </summary>
    public const string Color = "instaColor", Logo = "instaLogo", Hashtags = "instaHashtags", SeasonKind = "instaSeason", SeasonTitle = "instaSeasonTitle";
    public const string DefaultSeasonTitle = "Terminplan";
    /// <summary>
    /// Row pitch of the compact layout: SeasonCapacity divides the free height by it, and each date
    /// box is 18 pixels shorter so rows keep a gap.
    /// </summary>
    const int SeasonRow = 92;

    /// <summary>
    /// Registers the page's settings: colour with a default hex value, logo image, season kind
    /// (months by default, or year or Fasnet), season title and footer text.
    /// </summary>
    public static void Declare(ISettingsBuilder s) => s
        .Add(new SettingSpec(Color, "verein.insta.set.color", SettingKind.Text)
        { Group = "verein.insta.set.group", Default = "#8a1f33", Help = "verein.insta.set.colorHelp" })
        .Add(new SettingSpec(Logo, "verein.insta.set.logo", SettingKind.Image) { Help = "verein.insta.set.logoHelp" })
        .Choice(SeasonKind, "verein.insta.set.season", "monate", [
            new("monate", "verein.insta.set.seasonMonths"),
            new("jahr", "verein.insta.set.seasonYear"),
            new("fasnet", "verein.insta.set.seasonFasnet")], "verein.insta.set.seasonHelp")
        .Text(SeasonTitle, "verein.insta.set.seasonTitle", DefaultSeasonTitle, "verein.insta.set.seasonTitleHelp", false)
        .Text(Hashtags, "verein.insta.set.footer", "", "verein.insta.set.footerHelp", false);

    /// <summary>
    /// Builds the two-column page: the options form on the left, and on the right the preview
    /// images with download buttons, or an empty message when no image was made.
    /// </summary>
    public static async Task<UiNode> BodyAsync(IPluginContext ctx, CancellationToken ct)
    {
        VereinStore store = new(ctx.Data);
        // Cancelled and draft events never appear, neither in the lists nor in the poster choice
        // nor in the month counts.
        var everything = (await store.EventsAsync(ct))
            .Where(e => !e.Cancelled && !e.Draft).ToList();
        // Dates are compared as strings, which matches chronological order only because they are
        // yyyy-MM-dd; an event counts as upcoming until its last day has passed.
        var upcoming = everything.Where(e => string.CompareOrdinal(e.LastDay, V.Today) >= 0).ToList();
        // A missing or non-numeric id leaves eventId at 0, so the poster falls back to the first
        // public upcoming event.
        long.TryParse(Param("event"), out long eventId);
        string kind = Param("art").Trim();
        // The value "saison" is still accepted: it yields the list template with compact style and
        // makes Heading use the season title.
        bool legacySeason = Param("vorlage") == "saison";
        string template = Param("vorlage") == "plakat" ? "plakat" : "liste";
        // An explicit valid style wins; otherwise "saison" implies compact and everything else
        // implies normal.
        string style = Param("stil") is "kompakt" or "normal" ? Param("stil")
            : legacySeason ? "kompakt" : "normal";
        // FirstOrDefault on the tuple array returns a default tuple whose Label is null when no id
        // matches, so the pattern falls back to the first format, square.
        var format = Formats.FirstOrDefault(f => f.Id == Param("format")) is { Label: not null } f
            ? f : Formats[0];
        // An unticked checkbox posts nothing, so on POST it is off unless sent; on GET the filter
        // is on unless the link carries oeffentlich=0, as Url writes it.
        bool onlyPublic = ctx.Request.IsPost ? V.Checked(ctx.Request.F("oeffentlich")) : ctx.Request.Q("oeffentlich") != "0";
        string seasonKind = ctx.Settings.Get(SeasonKind);
        var (defFrom, defTo, season) = DefaultSeason(ctx, seasonKind);
        IReadOnlyList<string> monthNames = V.MonthNames(ctx);
        // Only a cleaned value of exactly ten characters (yyyy-MM-dd) replaces the default window
        // edge; anything else keeps the season default.
        string from = V.CleanDate(Param("von")) is { Length: 10 } f2 ? f2 : defFrom;
        string to = V.CleanDate(Param("bis")) is { Length: 10 } t2 ? t2 : defTo;
        // A reversed window is swapped rather than rejected, so the later date always ends the
        // range.
        if (string.CompareOrdinal(to, from) < 0) (from, to) = (to, from);
        // Candidates come from all active events, not only upcoming ones, so past days inside the
        // window are listed too; both window ends are inclusive.
        var candidates = everything.Where(e => Fits(e)
                && string.CompareOrdinal(e.Day, from) >= 0 && string.CompareOrdinal(e.Day, to) <= 0)
            .OrderBy(e => e.Starts).ToList();
        // IDs of the checkboxes shown in the previous form; entries that fail to parse become 0
        // and match no event.
        var shown = Param("gezeigt").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out long v) ? v : 0).ToHashSet();
        string bulk = ctx.Request.IsPost ? ctx.Request.F("sel") : "";
        // "alle" ticks every candidate and "keine" none. Otherwise an event not shown before
        // starts ticked, and a shown one stays only if its box was posted. With candidates 1, 2,
        // 3, gezeigt "1,2" and only e_1 ticked, events 1 and 3 are chosen.
        var chosen = candidates.Where(e => bulk == "alle" || (bulk != "keine"
            && (!shown.Contains(e.Id) || V.Checked(ctx.Request.F("e_" + e.Id))))).ToList();

        string autoHeading = template == "plakat" ? "" : Heading();
        string typed = V.Clip(Param("titel"), 40);
        // A typed heading is used only while it differs from the automatic heading sent in
        // titel_auto, so the heading follows window changes until the user writes their own text.
        string heading = typed.Length > 0 && typed != Param("titel_auto") ? typed : autoHeading;
        // Only paths under /uploads/ are loaded; the image is embedded as a data URL so the
        // serialized SVG still contains it when drawn onto the canvas.
        string photo = Param("bild"), dataUrl = null;
        if (photo.StartsWith("/uploads/", StringComparison.Ordinal)
            && await ctx.Site.LoadImageAsync(photo, 1400, ct) is { } img) dataUrl = DataUrl(img);
        string logo = ctx.Settings.Get(Logo), logoUrl = null;
        if (logo is { Length: > 0 } && await ctx.Site.LoadImageAsync(logo, 400, ct) is { } l)
            logoUrl = DataUrl(l);
        // Anything other than a six-digit hex colour falls back to the default, because the value
        // is written straight into SVG fill attributes.
        string color = SafeColor(ctx.Settings.Get(Color));
        string hashtags = ctx.Settings.Get(Hashtags);
        // Without configured footer text, the club name is printed as footer.
        string footer = hashtags is { Length: > 0 } ? hashtags : VereinSettings.Club(ctx), club = VereinSettings.Club(ctx);

        // Poster choice: the requested upcoming event, else the first public upcoming one, else
        // any upcoming one, in the order the store returned them; null leaves the preview empty.
        Event poster = template == "plakat"
            ? upcoming.FirstOrDefault(e => e.Id == eventId) ?? upcoming.FirstOrDefault(e => e.Public)
              ?? upcoming.FirstOrDefault()
            : null;

        var images = new List<string>();
        if (template == "plakat")
        {
            if (poster is not null) images.Add(Poster(ctx, poster, format.W, format.H,
                color, dataUrl, logoUrl, club, footer, heading));
        }
        else if (chosen.Count > 0)
        {
            // Events per image depend on style and image height: compact fits 7, 9 or 12 rows in
            // square, portrait and story, the normal list 4, 6 or 8.
            int per = style == "kompakt" ? SeasonCapacity(format.H) : ListCapacity(format.H);
            // Ceiling division: 10 chosen events at 4 per image give (10 + 3) / 4 = 3 images, the
            // last holding 2.
            int pages = (chosen.Count + per - 1) / per;
            for (int p = 0; p < pages; p++)
            {
                var group = chosen.Skip(p * per).Take(per).ToList();
                // Compact pages all receive the first and last day of the whole selection, so
                // every page shows the same date range plus its page number.
                images.Add(style == "kompakt"
                    ? Season(ctx, group, p + 1, pages, chosen[0].Day, chosen[^1].Day,
                        format.W, format.H, color, dataUrl, logoUrl, club, footer, heading)
                    : List(ctx, group, p + 1, pages, format.W, format.H, color, dataUrl,
                        logoUrl, club, footer, heading));
            }
        }

        // Distinct kinds for the filter dropdown, compared case-insensitively like Fits does.
        var kinds = everything.Select(e => e.Kind).Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();
        // Months from the current month on that hold at least one fitting event, up to twelve,
        // feeding the quick buttons as yyyy-MM strings.
        var months = everything.Where(Fits).Select(e => e.Day[..7])
            .Where(m => string.CompareOrdinal(m, V.Today[..7]) >= 0)
            .Distinct().OrderBy(m => m).Take(12).ToList();

        // Controls that only make sense for lists are passed as null in poster mode.
        var form = Ui.Form(
            Ui.Hidden("titel_auto", autoHeading),
            Ui.Grid(200,
                Ui.Select("vorlage", ctx.T("verein.insta.template"), template, [
                    Ui.Option("liste", ctx.T("verein.insta.template.list")),
                    Ui.Option("plakat", ctx.T("verein.insta.template.poster"))]),
                Ui.Select("format", ctx.T("verein.insta.format"), format.Id,
                    Formats.Select(f => Ui.Option(f.Id, ctx.T(f.Label))).ToArray()),
                template == "plakat" ? null : Ui.Select("stil", ctx.T("verein.insta.style"), style, [
                    Ui.Option("normal", ctx.T("verein.insta.style.normal")),
                    Ui.Option("kompakt", ctx.T("verein.insta.style.compact"))]),
                Ui.Input("titel", ctx.T("verein.insta.heading"), heading) with
                {
                    Help = template == "plakat" ? null : ctx.T("verein.insta.headingHelp", autoHeading)
                }),
            template == "plakat"
                ? Ui.Select("event", ctx.T("verein.insta.event"), poster?.Id.ToString(CultureInfo.InvariantCulture) ?? "",
                    upcoming.Select(e => Ui.Option(e.Id.ToString(CultureInfo.InvariantCulture),
                        V.Date(ctx, e.Starts) + " – " + e.Title)).ToArray())
                : Ui.Grid(200,
                    Ui.Input("von", ctx.T("verein.export.from"), from, UiInputType.Date),
                    Ui.Input("bis", ctx.T("verein.export.to"), to, UiInputType.Date),
                    Ui.Select("art", ctx.T("verein.export.onlyKind"), kind,
                        [Ui.Option("", ctx.T("verein.export.all")),
                         .. kinds.Select(k => Ui.Option(k, k))])),
            template == "plakat" ? null : Ui.Checkbox("oeffentlich", ctx.T("verein.export.onlyPublic"), onlyPublic),
            template == "plakat" ? null : Quick(),
            template == "plakat" ? null : Ui.Heading(ctx.T("verein.insta.events"), 3),
            template == "plakat" ? null : ChoiceList(),
            Ui.Image("bild", ctx.T("verein.insta.photo"), photo),
            Ui.FormActions(Ui.Submit(ctx.T("verein.insta.refresh"), UiButtonKind.Primary, null, null, null, "ti-refresh", false)));

        // Download base name: "termin-<format>" for a poster, or "termine-<first chosen day or
        // window start>-<format>" for lists.
        string baseName = (template == "plakat" ? "termin"
            : "termine-" + (chosen.Count > 0 ? chosen[0].Day : from)) + "-" + format.Id;
        UiNode[] left = [
            Ui.Card(ctx.T("verein.insta.cardTitle"), form),
            Ui.Muted(ctx.T("verein.insta.settingsHint"))];

        UiNode right;
        if (images.Count == 0)
            right = Ui.Empty(template == "plakat"
                ? ctx.T("verein.insta.noUpcoming")
                : (candidates.Count == 0 ? ctx.T("verein.insta.noneInPeriod") : ctx.T("verein.insta.noneChosen")));
        else
        {
            var body = new StringBuilder();
            if (images.Count > 1)
                body.Append("<p style=\"margin:0 0 14px\">").Append(V.H(ctx.T("verein.insta.several",
                    chosen.Count, images.Count)))
                    .Append(" <button type=\"button\" class=\"btn btn-sm vm-ig-all\"><i class=\"ti ti-download\"></i> ")
                    .Append(V.H(ctx.T("verein.insta.downloadAll"))).Append("</button></p>");
            body.Append("<div class=\"vm-ig-list\" style=\"display:flex;flex-direction:column;gap:22px\">");
            // Tall formats get a narrower preview so portrait and story images are not oversized
            // on screen.
            int previewWidth = format.H > format.W ? 360 : 460;
            // The preview style is inserted right after "<svg ", which makes it the first style
            // attribute; the export script strips exactly that first match, so the PNG is drawn
            // without the rounded corners and shadow.
            for (int i = 0; i < images.Count; i++)
                body.Append("<div class=\"vm-ig-item\" style=\"max-width:" + previewWidth + "px\">")
                    .Append(images[i].Replace("<svg ", "<svg style=\"width:100%;height:auto;display:block;border-radius:12px;box-shadow:0 10px 30px rgba(0,0,0,.18)\" "))
                    .Append("<p style=\"margin-top:12px\"><button type=\"button\" class=\"btn vm-ig-dl\" data-name=\"")
                    .Append(baseName).Append(images.Count > 1 ? "-" + (i + 1) : "").Append("\"><i class=\"ti ti-download\"></i> ")
                    .Append(V.H(ctx.T("verein.insta.downloadPng")))
                    .Append(images.Count > 1 ? " (" + (i + 1) + "/" + images.Count + ")" : "").Append("</button></p></div>");
            // Buttons serialize the rendered SVG and draw it onto a canvas to export PNG.
            body.Append("</div>")
                .Append("<script>(function(){function dl(b){var svg=b.closest('.vm-ig-item').querySelector('svg');")
                .Append("var s=new XMLSerializer().serializeToString(svg).replace(/ style=\"[^\"]*\"/,'');var img=new Image();img.onload=function(){var c=document.createElement('canvas');c.width=")
                .Append(format.W).Append(";c.height=").Append(format.H).Append(";c.getContext('2d').drawImage(img,0,0,")
                .Append(format.W).Append(',').Append(format.H).Append(");c.toBlob(function(bl){var a=document.createElement('a');a.href=URL.createObjectURL(bl);a.download=b.dataset.name+'.png';document.body.appendChild(a);a.click();a.remove();},'image/png');};")
                .Append("img.src='data:image/svg+xml;charset=utf-8,'+encodeURIComponent(s);}")
                .Append("document.querySelectorAll('.vm-ig-dl').forEach(function(b){b.addEventListener('click',function(){dl(b);});});")
                .Append("var all=document.querySelector('.vm-ig-all');if(all)all.addEventListener('click',function(){var bs=[].slice.call(document.querySelectorAll('.vm-ig-dl'));bs.forEach(function(b,i){setTimeout(function(){dl(b);},i*700);});});})();</script>");
            right = Ui.Html(body.ToString());
        }
        return Ui.Columns(left, [Ui.Card(ctx.T("verein.insta.preview"), [right])]);

        // POST reads form fields and GET reads the query, so links from Url and the submitted form
        // share the same parameter names.
        string Param(string k) => ctx.Request.IsPost ? ctx.Request.F(k) : ctx.Request.Q(k);

        // Visibility and kind filter shared by the candidates, the month list and the per-month
        // counts.
        bool Fits(Event e) => (!onlyPublic || e.Public)
            && (kind.Length == 0 || string.Equals(e.Kind, kind, StringComparison.OrdinalIgnoreCase));

        // Quick window buttons: the configured season, then a few upcoming whole months
        // to get clicked rather than typed.
        UiNode Quick()
        {
            // The first button always restores the configured default window, labelled with its
            // season name.
            var buttons = new List<UiNode> { Ui.Button(ctx.T("verein.insta.seasonButton", season),
                Url(defFrom, defTo), UiButtonKind.Secondary, icon: "ti-calendar") };
            foreach (string m in months)
            {
                // The last day of the month is found by stepping to the next month's first day and
                // back one day, which handles 28 to 31 day months and leap years.
                string mFrom = m + "-01", mTo = new DateTime(int.Parse(m[..4], CultureInfo.InvariantCulture),
                    int.Parse(m[5..], CultureInfo.InvariantCulture), 1).AddMonths(1).AddDays(-1)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The count covers every fitting event of that month, including days already past
                // in the current month.
                int n = everything.Count(e => Fits(e) && e.Day[..7] == m);
                // A month button is highlighted only when the current window is exactly that whole
                // month.
                buttons.Add(Ui.Button(monthNames[int.Parse(m[5..], CultureInfo.InvariantCulture) - 1]
                    + " " + m[..4] + " (" + n + ")", Url(mFrom, mTo),
                    from == mFrom && to == mTo ? UiButtonKind.Primary : UiButtonKind.Secondary));
            }
            return Ui.Stack(Ui.Muted(ctx.T("verein.insta.quick")), Ui.Inline(buttons.ToArray()));
        }

        string Heading()
        {
            if (template == "plakat") return "";
            // The season title is used for the old "saison" value, or when a year or Fasnet season
            // is configured and the window is still its default.
            if (legacySeason || (seasonKind is "fasnet" or "jahr" && from == defFrom && to == defTo))
            {
                string title = VereinSettings.Shown(ctx, SeasonTitle, DefaultSeasonTitle, "verein.insta.planDefault");
                // A window within one year shows that year; one spanning two years shows the first
                // year, a slash and the last two digits of the second.
                return (title is { Length: > 0 } ? title.Trim() : ctx.T("verein.insta.planDefault"))
                    + " " + (from[..4] == to[..4] ? to[..4] : from[..4] + "/" + to[2..4]);
            }
            if (from[..7] == to[..7]) return ctx.T("verein.insta.head.month", Month(from), from[..4]);
            // Needed to tell whether the window ends on the last day of its month.
            string lastOfTo = new DateTime(int.Parse(to[..4], CultureInfo.InvariantCulture),
                    int.Parse(to[5..7], CultureInfo.InvariantCulture), 1).AddMonths(1).AddDays(-1)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A window of whole months within one year gets a month-range heading, for example
            // from the first of one month to the end of a later one.
            if (from[..4] == to[..4] && from[^2..] == "01" && to == lastOfTo)
                return ctx.T("verein.insta.head.months", Month(from), Month(to), from[..4]);
            // A window starting today or earlier is titled as the next events, a future one as
            // events in general.
            return ctx.T(string.CompareOrdinal(from, V.Today) <= 0 ? "verein.insta.head.next" : "verein.insta.head.events");
        }

        // Expects a yyyy-MM-dd string; the month digits pick the zero-based name from the
        // localized list.
        string Month(string d) => monthNames[int.Parse(d[5..7], CultureInfo.InvariantCulture) - 1];
        // Quick-button link that keeps the current style, format, kind and visibility filter and
        // always asks for the list template.
        string Url(string von, string bis) => VereinExport.Url("instagram") + "&vorlage=liste&stil=" + style
            + "&format=" + format.Id + "&von=" + von + "&bis=" + bis
            + (kind.Length > 0 ? "&art=" + Uri.EscapeDataString(kind) : "")
            + (onlyPublic ? "" : "&oeffentlich=0");

        // Each event gets a tick.
        UiNode ChoiceList()
        {
            // With no candidates the tick list is replaced by a message, and no gezeigt field is
            // sent.
            if (candidates.Count == 0) return Ui.Empty(ctx.T("verein.insta.noneFit"));
            // gezeigt records which boxes were on screen, since unticked boxes post nothing and
            // would otherwise be read as never shown.
            var fields = new List<UiNode>
            {
                Ui.Hidden("gezeigt", string.Join(',', candidates.Select(e => e.Id))),
                Ui.Inline(
                    Ui.Text(ctx.T("verein.insta.chosen", chosen.Count, candidates.Count)),
                    Ui.Submit(ctx.T("verein.insta.all"), UiButtonKind.Secondary, "sel", "alle"),
                    Ui.Submit(ctx.T("verein.insta.none"), UiButtonKind.Secondary, "sel", "keine"))
            };
            // Each box is ticked from the current chosen list, so the state carries over from one
            // submission to the next; non-public events get a marker.
            fields.Add(Ui.Grid(300, candidates.Select(e => Ui.Checkbox("e_" + e.Id,
                    V.Badge(ctx, e.Starts).Weekday + " " + V.Date(ctx, e.Starts) + " – " + e.Title
                        + (e.Public ? "" : ctx.T("verein.insta.internal")),
                    chosen.Any(c => c.Id == e.Id))).ToArray()));
            return Ui.Stack(fields.ToArray());
        }
    }

    /// <summary>
    /// Default window for the season kind: Fasnet from NextFasnet, "jahr" as the whole calendar
    /// year, anything else as today through the same day three months later.
    /// </summary>
    public static (string From, string To, string Label) DefaultSeason(IPluginContext ctx, string kind)
    {
        string D(DateTime e) => e.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The local date is used so the window does not shift around midnight UTC.
        var now = V.Local(DateTime.UtcNow).Date;
        return kind switch
        {
            "fasnet" => NextFasnet(ctx),
            "jahr" => (D(new DateTime(now.Year, 1, 1)), D(new DateTime(now.Year, 12, 31)),
                ctx.T("verein.insta.season.year", now.Year.ToString(CultureInfo.InvariantCulture))),
            _ => (D(now), D(now.AddMonths(3)), ctx.T("verein.insta.season.months"))
        };
    }

    /// <summary>
    /// Runs from the sixth of January to Ash Wednesday of the current year; on the day after Ash
    /// Wednesday it moves to next year's season.
    /// </summary>
    public static (string From, string To, string Label) NextFasnet(IPluginContext ctx)
    {
        var today = V.Local(DateTime.UtcNow).Date;
        int year = today.Year;
        if (today > Easter(year).AddDays(-46)) year++;
        return (year.ToString(CultureInfo.InvariantCulture) + "-01-06", Easter(year).AddDays(-46).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ctx.T("verein.insta.season.fasnet", year.ToString(CultureInfo.InvariantCulture)));
    }

    // Gregorian computus; Ash Wednesday is 46 days before Easter Sunday.
    public static DateTime Easter(int y)
    {
        // Integer arithmetic only; every division truncates, which the method relies on.
        int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25,
            g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4,
            l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        // When the sum is 123, for h=4, l=5 and m=0, month is 123/31 = 3 and the day is 123 % 31 +
        // 1 = 31; the result is always in March or April.
        int month = (h + l - 7 * m + 114) / 31;
        return new DateTime(y, month, (h + l - 7 * m + 114) % 31 + 1);
    }

    /// <summary>
    /// Baseline of the club line in the compact layout: 250 for story height, 130 for portrait, 100
    /// for square.
    /// </summary>
    static int SeasonTop(int h) => h >= 1900 ? 250 : h >= 1300 ? 130 : 100;
    /// <summary>
    /// Footer baseline: 290 above the bottom for story height, leaving room for overlays, and 70
    /// otherwise.
    /// </summary>
    static int SeasonBottom(int h) => h - (h >= 1900 ? 290 : 70);
    /// <summary>
    /// Free height between the first row, 190 below the top, and 70 above the footer, divided by
    /// the row pitch. For square height, (1010 − 70 − 290) / 92 = 7; at least one row always fits.
    /// </summary>
    public static int SeasonCapacity(int h) => Math.Max(1, (SeasonBottom(h) - 70 - (SeasonTop(h) + 190)) / SeasonRow);

    static string Season(IPluginContext ctx, List<Event> events, int page, int pages, string from, string to,
        int w, int h, string color, string photo, string logo, string club, string footer, string heading)
    {
        var s = new StringBuilder();
        int top = SeasonTop(h);
        // The logo circle sits at the top right; without a logo, LogoBadge returns an empty
        // string.
        s.Append(LogoBadge(logo, w - 140, top + 20));
        s.Append("<text x=\"80\" y=\"").Append(top).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"28\" font-weight=\"700\" letter-spacing=\"5\" fill=\"#fff\" opacity=\".85\">").Append(X(club.ToUpperInvariant())).Append("</text>");
        // The heading gives up 240 pixels on the right when a logo is drawn, and 80 otherwise.
        s.Append("<text x=\"80\" y=\"").Append(top + 78).Append("\" font-family=\"").Append(Head)
            .Append("\" font-size=\"").Append(Fit(heading, w - 80 - (logo is null ? 80 : 240), 72)).Append("\" fill=\"#fff\">")
            .Append(X(heading)).Append("</text>");
        string range = V.When(ctx, from, false) + " – " + V.When(ctx, to, false)
            + (pages > 1 ? "   ·   " + ctx.T("verein.insta.page", page, pages) : "");
        s.Append("<text x=\"80\" y=\"").Append(top + 128).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"30\" font-weight=\"600\" fill=\"#fff\" opacity=\".9\">").Append(X(range)).Append("</text>");
        int y = top + 190;
        foreach (var e in events)
        {
            // The event start is parsed for the row; hasTime says whether it carries a time.
            V.TryParse(e.Starts, out DateTime at, out bool hasTime);
            string weekday = V.Badge(ctx, e.Starts).Weekday;
            s.Append("<rect x=\"80\" y=\"").Append(y).Append("\" width=\"190\" height=\"").Append(SeasonRow - 18).Append("\" rx=\"16\" fill=\"#fff\"/>");
            // The date box shows the weekday and the day and month, written as dd/MM
            // in English and dd.MM. otherwise.
            s.Append("<text x=\"175\" y=\"").Append(y + 49).Append("\" text-anchor=\"middle\" font-family=\"").Append(Head).Append("\" font-size=\"34\" fill=\"").Append(color).Append("\">").Append(X(weekday + " " + at.ToString(V.En(ctx) ? "dd/MM" : "dd.MM.", CultureInfo.InvariantCulture))).Append("</text>");
            const int tx = 300;
            // Rough characters per line at this font size: for width 1080, (1080 − 300 − 60) / 24
            // = 30 characters of title.
            int perLine = (w - tx - 60) / 24;
            s.Append("<text x=\"").Append(tx).Append("\" y=\"").Append(y + 34).Append("\" font-family=\"").Append(Head).Append("\" font-size=\"38\" fill=\"#fff\">").Append(X(Wrap(e.Title, perLine, 1)[0])).Append("</text>");
            // A time at exactly midnight is treated as no time, so all-day events show only their
            // place.
            string time = hasTime && (at.Hour != 0 || at.Minute != 0) ? ctx.T("verein.insta.time", at.ToString("HH:mm", CultureInfo.InvariantCulture)) : "";
            string meta = string.Join(" · ", new[] { time, e.Place }.Where(x => x.Length > 0));
            if (meta.Length > 0)
                s.Append("<text x=\"").Append(tx).Append("\" y=\"").Append(y + 68).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"28\" fill=\"#fff\" opacity=\".85\">").Append(X(Wrap(meta, perLine + 8, 1)[0])).Append("</text>");
            // Rows advance by a fixed 92 pixels.
            y += SeasonRow;
        }
        s.Append("<text x=\"80\" y=\"").Append(SeasonBottom(h)).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"30\" font-weight=\"700\" fill=\"#fff\" opacity=\".85\">").Append(X(footer)).Append("</text>");
        return Frame(w, h, color, photo, s.ToString());
    }

    /// <summary>
    /// Estimates a font size from the text length, assuming a glyph is about 0.7 of the size wide.
    /// A 20-character heading in 920 pixels gives 920 / 14 = 65, clamped between 34 and max.
    /// </summary>
    static int Fit(string text, int width, int max) => Math.Clamp((int)(width / Math.Max(1, text.Length * 0.7)), 34, max);

    static string DataUrl(PluginImage img) => "data:image/jpeg;base64," + Convert.ToBase64String(img.Jpeg);
    /// <summary>
    /// Anything other than a six-digit hex colour falls back to the default.
    /// </summary>
    static string SafeColor(string c) => Regex.IsMatch(c ?? "", "^#[0-9a-fA-F]{6}$") ? c! : "#8a1f33";
    static string X(string s) => V.H(s);

    /// <summary>
    /// Greedy word wrap on spaces. Words longer than max stay whole on their own line, and empty
    /// text yields an empty list.
    /// </summary>
    static List<string> Wrap(string text, int max, int maxLines)
    {
        var lines = new List<string>();
        string cur = "";
        foreach (string word in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A new line starts only when the current line is non-empty and adding a space and the
            // word would exceed max.
            if (cur.Length > 0 && cur.Length + 1 + word.Length > max) { lines.Add(cur); cur = word; }
            else cur = cur.Length == 0 ? word : cur + " " + word;
        }
        if (cur.Length > 0) lines.Add(cur);
        // Extra lines are dropped and the last kept line ends in " …". "Spring fair in the old
        // town" with max 10 and two lines gives "Spring" and "fair in …".
        if (lines.Count > maxLines)
        {
            lines = lines.Take(maxLines).ToList();
            lines[^1] = lines[^1].TrimEnd('.', ',') + " …";
        }
        return lines;
    }

    /// <summary>
    /// The clip path #lc is defined in Frame's defs, so this markup only displays correctly inside
    /// Frame's output.
    /// </summary>
    static string LogoBadge(string logo, int x, int y)
        => logo is null ? ""
            : "<g transform=\"translate(" + x + "," + y + ")\"><circle r=\"70\" fill=\"#fff\"/>"
              + "<image href=\"" + logo + "\" xlink:href=\"" + logo + "\" x=\"-62\" y=\"-62\" width=\"124\" height=\"124\" clip-path=\"url(#lc)\" preserveAspectRatio=\"xMidYMid meet\"/></g>";

    /// <summary>
    /// Wraps inner markup in an SVG of exactly w by h pixels; the export canvas uses the same size.
    /// </summary>
    static string Frame(int w, int h, string color, string photo, string inner)
    {
        var s = new StringBuilder();
        s.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" viewBox=\"0 0 ")
            .Append(w).Append(' ').Append(h).Append("\" width=\"").Append(w).Append("\" height=\"").Append(h).Append("\">");
        // The shade grows darker toward the bottom, from 0.25 to 0.82 opacity, so white text stays
        // readable over a photo.
        s.Append("<defs><linearGradient id=\"sh\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"0\" stop-color=\"#000\" stop-opacity=\".25\"/><stop offset=\".55\" stop-color=\"#000\" stop-opacity=\".45\"/><stop offset=\"1\" stop-color=\"#000\" stop-opacity=\".82\"/></linearGradient>");
        s.Append("<clipPath id=\"lc\"><circle cx=\"0\" cy=\"0\" r=\"62\"/></clipPath></defs>");
        s.Append("<rect width=\"").Append(w).Append("\" height=\"").Append(h).Append("\" fill=\"").Append(color).Append("\"/>");
        // The photo covers the whole image and is cropped to fill it (slice), then shaded; without
        // a photo, two faint circles decorate the plain colour.
        if (photo is not null)
        {
            s.Append("<image href=\"").Append(photo).Append("\" xlink:href=\"").Append(photo)
                .Append("\" x=\"0\" y=\"0\" width=\"").Append(w).Append("\" height=\"").Append(h).Append("\" preserveAspectRatio=\"xMidYMid slice\"/>")
                .Append("<rect width=\"").Append(w).Append("\" height=\"").Append(h).Append("\" fill=\"url(#sh)\"/>");
        }
        else s.Append("<circle cx=\"").Append(w - 80).Append("\" cy=\"120\" r=\"260\" fill=\"#fff\" opacity=\".07\"/><circle cx=\"60\" cy=\"").Append(h - 60).Append("\" r=\"200\" fill=\"#000\" opacity=\".10\"/>");
        // Inner content comes last, so text and boxes are painted over the background.
        s.Append(inner).Append("</svg>");
        return s.ToString();
    }

    /// <summary>
    /// Must match the layout in List: the height left after the heading block and footer reserve,
    /// divided by 150 pixels per event and held between 1 and 8. Story height gives 1250 / 150 = 8.
    /// </summary>
    public static int ListCapacity(int h)
    {
        int top = h >= 1900 ? 260 : h >= 1300 ? 150 : 110;
        return Math.Clamp((h - (top + 110) - (h >= 1900 ? 300 : 140)) / 150, 1, 8);
    }

    static string List(IPluginContext ctx, List<Event> events, int page, int pages,
        int w, int h, string color, string photo, string logo, string club, string footer, string heading)
    {
        var s = new StringBuilder();
        int top = h >= 1900 ? 260 : h >= 1300 ? 150 : 110;
        s.Append(LogoBadge(logo, w - 140, top - 10));
        s.Append("<text x=\"80\" y=\"").Append(top - 30).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"30\" font-weight=\"700\" letter-spacing=\"5\" fill=\"#fff\" opacity=\".85\">").Append(X(club.ToUpperInvariant())).Append("</text>");
        s.Append("<text x=\"80\" y=\"").Append(top + 50).Append("\" font-family=\"").Append(Head)
            .Append("\" font-size=\"").Append(Fit(heading, w - 80 - (logo is null ? 80 : 240), 78)).Append("\" fill=\"#fff\">")
            .Append(X(heading)).Append("</text>");
        int bottom = h - (top + 110) - (h >= 1900 ? 300 : 140);
        // Rows share the available height but never exceed 190 pixels. Square height with two
        // events: bottom 720, row 190.
        int row = Math.Min(190, bottom / Math.Max(1, events.Count));
        // A third of the unused height goes above the first row. In the two-event example, (720 −
        // 380) / 3 = 113, so the rows start at 343.
        int y = top + 120 + Math.Max(0, (bottom - row * events.Count) / 3);
        foreach (var e in events)
        {
            var (day, month, weekday) = V.Badge(ctx, e.Starts);
            // The date square shrinks with the row and keeps a 22-pixel gap to the next one.
            int square = Math.Min(140, row - 22);
            s.Append("<rect x=\"80\" y=\"").Append(y).Append("\" width=\"").Append(square).Append("\" height=\"").Append(square).Append("\" rx=\"20\" fill=\"#fff\"/>");
            s.Append("<text x=\"").Append(80 + square / 2).Append("\" y=\"").Append((y + square * .52).ToString(CultureInfo.InvariantCulture)).Append("\" text-anchor=\"middle\" font-family=\"").Append(Head).Append("\" font-size=\"").Append((int)(square * .42)).Append("\" fill=\"").Append(color).Append("\">").Append(X(day)).Append("</text>");
            s.Append("<text x=\"").Append(80 + square / 2).Append("\" y=\"").Append((y + square * .80).ToString(CultureInfo.InvariantCulture)).Append("\" text-anchor=\"middle\" font-family=\"").Append(Body).Append("\" font-size=\"").Append((int)(square * .20)).Append("\" font-weight=\"800\" fill=\"").Append(color).Append("\">").Append(X(month.ToUpperInvariant() + " · " + weekday)).Append("</text>");
            int x = 80 + square + 34;
            // Characters per line for the title: for width 1080 and a 140-pixel square, (1080 −
            // 254 − 70) / 26 = 29.
            int perLine = (w - x - 70) / 26;
            string title = Wrap(e.Title, perLine, 1)[0];
            s.Append("<text x=\"").Append(x).Append("\" y=\"").Append((y + square * .45).ToString(CultureInfo.InvariantCulture)).Append("\" font-family=\"").Append(Head).Append("\" font-size=\"44\" fill=\"#fff\">").Append(X(title)).Append("</text>");
            // Keeps only the text after the first ", " of the formatted start, and is empty when
            // there is no such part.
            string when = V.When(ctx, e.Starts, false).Split(", ").Skip(1).FirstOrDefault() ?? "";
            string meta = string.Join(" · ", new[] { when, e.Place }.Where(x => x.Length > 0));
            s.Append("<text x=\"").Append(x).Append("\" y=\"").Append((y + square * .80).ToString(CultureInfo.InvariantCulture)).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"32\" fill=\"#fff\" opacity=\".85\">").Append(X(Wrap(meta, perLine + 6, 1).FirstOrDefault() ?? "")).Append("</text>");
            y += row;
        }
        s.Append("<text x=\"80\" y=\"").Append(h - (h >= 1900 ? 220 : 70)).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"30\" font-weight=\"700\" fill=\"#fff\" opacity=\".85\">").Append(X(footer)).Append("</text>");
        // The page counter is drawn right-aligned on the footer line only when there is more than
        // one page.
        if (pages > 1)
            s.Append("<text x=\"").Append(w - 80).Append("\" y=\"").Append(h - (h >= 1900 ? 220 : 70))
                .Append("\" text-anchor=\"end\" font-family=\"").Append(Body).Append("\" font-size=\"30\" font-weight=\"700\" fill=\"#fff\" opacity=\".85\">")
                .Append(page).Append(" / ").Append(pages).Append("</text>");
        return Frame(w, h, color, photo, s.ToString());
    }

    /// <summary>
    /// Laid out from the bottom up: footer, then meta lines, then title, then the date chip 240
    /// above the title, so longer titles push the chip upward.
    /// </summary>
    static string Poster(IPluginContext ctx, Event e, int w, int h, string color, string photo,
        string logo, string club, string footer, string heading)
    {
        var s = new StringBuilder();
        int top = h >= 1900 ? 260 : 110;
        s.Append(LogoBadge(logo, 150, top + 40));
        s.Append("<text x=\"").Append(logo is null ? 80 : 250).Append("\" y=\"").Append(top + 52).Append("\" font-family=\"").Append(Body)
            .Append("\" font-size=\"32\" font-weight=\"800\" letter-spacing=\"4\" fill=\"#fff\">").Append(X(club.ToUpperInvariant())).Append("</text>");
        int bottom = h - (h >= 1900 ? 300 : 70);
        int lineH = 54;
        // Date line and place, each wrapped to at most two 44-character lines, with three lines at
        // most in total.
        var meta = new[] { V.When(ctx, e.Starts, true), e.Place }.Where(x => x.Length > 0)
            .SelectMany(x => Wrap(x, 44, 2)).Take(3).ToList();
        // For square height with one meta line, bottom is 1010 and y0 = 1010 − 54 − 40 = 916. Two
        // title lines at size 104 start at 916 − 60 − 220 = 636, and the chip at 396.
        int y0 = bottom - lineH - 40 - (meta.Count - 1) * 50;
        var (day, month, weekday) = V.Badge(ctx, e.Starts);
        var titleLines = Wrap(e.Title, 16, 3);
        // Three-line titles use a smaller size so the block fits.
        int titleSize = titleLines.Count >= 3 ? 92 : 104;
        int titleTop = y0 - 60 - titleLines.Count * (titleSize + 6);
        int chipTop = titleTop - 240;

        s.Append("<rect x=\"80\" y=\"").Append(chipTop).Append("\" width=\"210\" height=\"210\" rx=\"28\" fill=\"#fff\"/>");
        s.Append("<text x=\"185\" y=\"").Append(chipTop + 118).Append("\" text-anchor=\"middle\" font-family=\"").Append(Head).Append("\" font-size=\"96\" fill=\"").Append(color).Append("\">").Append(X(day)).Append("</text>");
        s.Append("<text x=\"185\" y=\"").Append(chipTop + 172).Append("\" text-anchor=\"middle\" font-family=\"").Append(Body).Append("\" font-size=\"36\" font-weight=\"800\" fill=\"").Append(color).Append("\">").Append(X(month.ToUpperInvariant() + " · " + weekday)).Append("</text>");
        // A heading is drawn beside the chip in capitals only when one was typed, since posters
        // get no automatic heading.
        if (heading.Length > 0)
            s.Append("<text x=\"320\" y=\"").Append(chipTop + 120).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"38\" font-weight=\"800\" letter-spacing=\"3\" fill=\"#fff\">").Append(X(heading.ToUpperInvariant())).Append("</text>");

        int y = titleTop + titleSize;
        foreach (string line in titleLines)
        {
            s.Append("<text x=\"80\" y=\"").Append(y).Append("\" font-family=\"").Append(Head).Append("\" font-size=\"").Append(titleSize).Append("\" fill=\"#fff\">").Append(X(line)).Append("</text>");
            y += titleSize + 6;
        }
        int m = y0;
        foreach (string line in meta)
        {
            s.Append("<text x=\"80\" y=\"").Append(m).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"38\" font-weight=\"600\" fill=\"#fff\">").Append(X(line)).Append("</text>");
            m += 50;
        }
        // A short white bar sits just above the footer text.
        s.Append("<rect x=\"80\" y=\"").Append(bottom - lineH).Append("\" width=\"120\" height=\"8\" rx=\"4\" fill=\"#fff\"/>");
        s.Append("<text x=\"80\" y=\"").Append(bottom).Append("\" font-family=\"").Append(Body).Append("\" font-size=\"30\" font-weight=\"700\" fill=\"#fff\" opacity=\".9\">").Append(X(footer)).Append("</text>");
        return Frame(w, h, color, photo, s.ToString());
    }

    /// <summary>
    /// Id, label key and pixel size of each format; the first entry is the fallback for unknown
    /// ids.
    /// </summary>
    static readonly (string Id, string Label, int W, int H)[] Formats =
    [
        ("square", "verein.insta.format.square", 1080, 1080),
        ("portrait", "verein.insta.format.portrait", 1080, 1350),
        ("story", "verein.insta.format.story", 1080, 1920)
    ];

    /// <summary>
    /// Font stacks: a heavy face for headings and titles, a regular one for other text.
    /// </summary>
    const string Head = "'Arial Black','Segoe UI Black','Helvetica Neue',Arial,sans-serif";
    const string Body = "'Segoe UI','Helvetica Neue',Arial,sans-serif";
    /// <summary>
    /// German month names in calendar order, index 0 for January.
    /// </summary>
    internal static readonly string[] MonthNames = ["Januar", "Februar", "März", "April", "Mai", "Juni",
        "Juli", "August", "September", "Oktober", "November", "Dezember"];
}
