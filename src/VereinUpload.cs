/*
 * Builds the member-area upload pieces as HTML strings. Recent picks at most three events that
 * were just attended, Hint turns them into reminder cards linking to
 * /mitglied/hochladen?termin=Id, and Page wraps Panel's form for that route. Panel writes a
 * multipart form posting to /mitglied/dateien, puts the translated ScriptWords as JSON into
 * data-vm-up-t and appends Script, which posts each chosen file on its own with ajax=1 and reads a
 * JSON reply carrying ok, pending and error. The field names the script copies into each request
 * must match the names Panel renders. The done link Page adds must sit beside the form, since the
 * script looks it up through the form's parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Globalization;

namespace NorreRo.Plugin.Verein;

/// Mitglieder schicken selbst Fotos — einfach.
public static class VereinUpload
{
  /// Wörter für das Browser-Skript; sie werden übersetzt im Formular mitgegeben.
  static readonly string[] ScriptWords = { "left1", "leftN", "done1", "doneN", "pending", "thanks", "bad1", "badN",
    "error", "failed", "wait" };

  /// Lädt die gewählten Dateien einzeln hoch, mit Vorschau und Fortschritt.
  const string Script = "<script>(function(){document.querySelectorAll('form[data-vm-up]').forEach(function(f){if(f.dataset.ready)return;f.dataset.ready='1';\r\n" +
    "var inp=f.querySelector('input[type=file]'),tiles=f.querySelector('.vm-up-tiles'),status=f.querySelector('.vm-up-status'),done=f.parentNode.querySelector('.vm-up-done');\r\n" +
    "if(!window.FormData||!window.XMLHttpRequest){return;}\r\n" +
    "var queue=[],busy=false,waiting=false,ok=0,bad=0,pending=false,W={};try{W=JSON.parse(f.getAttribute('data-vm-up-t')||'{}')}catch(e){}\r\n" +
    "function t(k,n){return (W[k]||'').replace('{0}',n);}\r\n" +
    "function field(n){var el=f.elements[n];if(!el)return null;if(el.type==='checkbox')return el.checked?el.value:null;return el.value;}\r\n" +
    "function say(){var left=queue.length+(busy?1:0);status.textContent=left?t(left===1?'left1':'leftN',left):(ok?(t(ok===1?'done1':'doneN',ok)+(pending?t('pending'):t('thanks'))):'')+(bad?(' '+t(bad===1?'bad1':'badN',bad)):'');if(!left&&ok&&done)done.hidden=false;}\r\n" +
    "function next(){if(busy||waiting||!queue.length){if(!waiting)say();return;}busy=true;var it=queue.shift();say();var fd=new FormData();\r\n" +
    "['__RequestVerificationToken','action','kind','event','title','private'].forEach(function(n){var v=field(n);if(v!==null&&v!==undefined)fd.append(n,v);});\r\n" +
    "fd.append('ajax','1');fd.append('file',it.file,it.file.name);var x=new XMLHttpRequest();x.open('POST',f.getAttribute('action'));\r\n" +
    "x.upload.onprogress=function(e){if(e.lengthComputable)it.bar.style.width=Math.round(e.loaded/e.total*100)+'%';};\r\n" +
    // Zu viele Anfragen (oder Netzfehler) — bis zur nächsten Minute warten und
    // dieselbe Datei erneut versuchen; nach fünf Wiederholungen wird aufgegeben,
    // damit keine Schleife entsteht.
    "function later(it){if((it.tries=(it.tries||0)+1)>5)return false;queue.unshift(it);busy=false;waiting=true;it.bar.style.width='0';status.textContent=t('wait');setTimeout(function(){waiting=false;next();},(((61-new Date().getSeconds())%60)||1)*1000+500);return true;}\r\n" +
    "x.onload=function(){if(x.status===429&&later(it))return;\r\n" +
    "var r={};try{r=JSON.parse(x.responseText)}catch(e){r={ok:false,error:t('error')}}\r\n" +
    "if(r.ok){ok++;it.tile.classList.add('ok');if(r.pending)pending=true;}else{bad++;it.tile.classList.add('bad');it.tile.title=r.error||'';var m=document.createElement('span');m.className='vm-up-err';m.textContent=r.error||t('failed');it.tile.appendChild(m);}\r\n" +
    "busy=false;next();};x.onerror=function(){if(later(it))return;bad++;it.tile.classList.add('bad');busy=false;next();};x.send(fd);}\r\n" +
    "inp.addEventListener('change',function(){Array.prototype.forEach.call(inp.files||[],function(file){var t=document.createElement('div');t.className='vm-up-tile';\r\n" +
    "if(/^image\\//.test(file.type)){var img=new Image();img.src=URL.createObjectURL(file);img.alt='';t.appendChild(img);}else{var s=document.createElement('span');s.className='vm-up-name';s.textContent=file.name;t.appendChild(s);}\r\n" +
    "var p=document.createElement('i');p.className='vm-up-bar';var b=document.createElement('b');p.appendChild(b);t.appendChild(p);tiles.appendChild(t);queue.push({file:file,tile:t,bar:b});});inp.value='';next();});\r\n" +
    "});})();</script>";
  /// Die letzten drei Termine, die schon begonnen haben und frühestens gestern
  /// zu Ende gingen — ohne Entwürfe, ausgefallene und abgesagte Termine.
  public static IReadOnlyList<Event> Recent(IEnumerable<Event> events, IReadOnlyCollection<long> declined)
  {
    // All three strings come from one instant in fixed invariant formats, so the ordinal
    // comparisons below order them like dates; this holds only while e.Day, e.LastDay and e.Starts
    // use the same layout.
    var now = V.Local(DateTime.UtcNow);
    var today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    var yesterday = now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    // nowText has 16 characters, so a Starts value shorter than that is treated as a bare date in
    // the filter below.
    var nowText = now.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
    // Drafts, cancelled events and ids in declined drop out before any date test. After the date
    // filter only the three latest by Starts text remain. Example: an event whose LastDay is
    // yesterday passes the LastDay test, while one that ended two days ago does not.
    return events.Where(e => !e.Draft && !e.Cancelled && !declined.Contains(e.Id))
      // Früher als jetzt: Beginn mit Uhrzeit zählt auf die Minute; Beginn als
      // einfaches Datum zählt ab dem Starttag.
      .Where(e => (e.Starts.Length < 16 ? string.CompareOrdinal(e.Day, today) <= 0
                                        : string.CompareOrdinal(e.Starts, nowText) <= 0)
               && string.CompareOrdinal(e.Day, today) <= 0   // nie ein künftiger Termin
               && !(string.CompareOrdinal(e.LastDay, yesterday) < 0))
      .OrderByDescending(e => e.Starts).Take(3).ToList();
  }

  /// Leer, wenn es keinen passenden Termin gibt — sonst eine Hinweiskarte je
  /// Termin mit Link zum Hochladen.
  public static string Hint(IPluginContext ctx, Person me, IReadOnlyList<Event> recent,
                            IReadOnlyList<Upload> uploads, IReadOnlyDictionary<long, string> myReplies)
  {
    // An empty list gives an empty string rather than an empty wrapper.
    if (recent.Count == 0) return "";
    // today decides only the wording: an event whose Day equals today gets the Today keys, and
    // every other event gets the Yesterday keys.
    var today = V.Local(DateTime.UtcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    var sb = new StringBuilder();
    foreach (var e in recent)
    {
      var isToday = e.Day == today;
      // mine counts this member's own uploads to the event; others counts uploads marked
      // ForEveryone, which can include the member's own.
      var mine = uploads.Count(u => u.EventId == e.Id && u.MemberId == me.MemberId);
      var others = uploads.Count(u => u.EventId == e.Id && u.ForEveryone);
      // The first name is used when it is not empty, else the full Name.
      var name = me.First.Length > 0 ? me.First : me.Name;
      // Hat die Person zugesagt, wird sie als dabei gewesen angesprochen;
      // sonst wird nur der Termin genannt.
      var about = myReplies.TryGetValue(e.Id, out var reply) && reply == "yes"
                  ? ctx.T(isToday ? "verein.upload.hint.wereThereToday" : "verein.upload.hint.wereThereYesterday", name)
                  : ctx.T(isToday ? "verein.upload.hint.wasToday" : "verein.upload.hint.wasYesterday", name, e.Title);
      // Once the member has uploaded, only the thanks line shows, singular or plural by count.
      // Otherwise the request line shows, and when others > 0 the number of shared uploads is
      // appended. Example: mine 0 and others 3 give the ask text, a space, then thereN with 3.
      var line = mine > 0
        ? (mine == 1 ? ctx.T("verein.upload.hint.thanks1", mine, e.Title)
                     : ctx.T("verein.upload.hint.thanksN", mine, e.Title))
        : ctx.T("verein.upload.hint.ask", e.Title)
          + (others > 0 ? " " + (others == 1 ? ctx.T("verein.upload.hint.there1", others)
                                            : ctx.T("verein.upload.hint.thereN", others)) : "");
      // Every translated text goes through V.H before insertion, while e.Id is a number and is
      // appended directly into the link.
      sb.Append("<section class=\"vm-hint\"><div class=\"vm-hint-icon\"><i class=\"ti ti-camera\" aria-hidden=\"true\"></i></div><div class=\"vm-hint-body\"><strong>")
        .Append(V.H(about)).Append("</strong><p>").Append(V.H(line)).Append("</p><div class=\"vm-actions\"><a class=\"vm-btn\" href=\"")
        .Append("/mitglied").Append("/hochladen?termin=").Append(e.Id).Append("\"><i class=\"ti ti-photo-up\"></i> ")
        .Append(V.H(ctx.T("verein.upload.upload")))
        .Append("</a>");
      // The link to the event page depends only on others, so it also appears after the member has
      // uploaded.
      if (others > 0)
        sb.Append("<a class=\"vm-btn ghost\" href=\"").Append("/mitglied").Append("/termine/").Append(e.Id).Append("\">")
          .Append(V.H(ctx.T("verein.upload.view"))).Append("</a>");
      sb.Append("</div></div></section>");
    }
    return sb.ToString();
  }

  /// Das Formular: Dateien wählen, fertig. Mehrere auf einmal sind erlaubt.
  /// Weitere Angaben stehen eingeklappt darunter; die Terminauswahl fehlt,
  /// wenn der Termin schon feststeht.
  public static string Panel(IPluginContext ctx, Event? fixedEvent, IReadOnlyList<Event> choices,
                             bool board, bool materialToo)
  {
    // Dieselben Wörter dem Browser-Skript, in der Sprache des Besuchers.
    var words = new JsonObject();
    // Each key in ScriptWords becomes a JSON property holding the text under verein.upload.js.
    // plus that key. The script's t function reads these and replaces the first {0} with a count,
    // and a key missing here yields an empty string in the browser.
    foreach (var w in ScriptWords) words[w] = ctx.T("verein.upload.js." + w);
    // The form carries data-vm-up, which the script selects on, and the script marks each bound
    // form with data-ready, so Script appended more than once on a page still binds every form
    // only once.
    var sb = new StringBuilder(
      "<form method=\"post\" action=\"").Append("/mitglied").Append("/dateien\" enctype=\"multipart/form-data\" class=\"vm-up\" data-vm-up data-vm-up-t=\"")
      .Append(V.H(words.ToJsonString())).Append("\">")
      .Append(ctx.Antiforgery)
      .Append("<input type=\"hidden\" name=\"action\" value=\"upload\"><input type=\"hidden\" name=\"title\" value=\"\">");
    // With a fixed event its id travels as the hidden field event and the select below is skipped,
    // so a request never holds two event fields.
    if (fixedEvent is not null)
      sb.Append("<input type=\"hidden\" name=\"event\" value=\"").Append(fixedEvent.Id).Append("\">");
    // With materialToo the accept value is empty and sets no type limit on the picker; otherwise
    // only images can be chosen.
    sb.Append("<label class=\"vm-up-drop\"><input type=\"file\" name=\"file\" multiple accept=\"")
      .Append(materialToo ? "" : "image/*")
      .Append("\">")
      .Append("<span class=\"vm-up-big\"><i class=\"ti ti-photo-plus\" aria-hidden=\"true\"></i> ")
      .Append(Text(ctx, materialToo ? "verein.upload.pickFiles" : "verein.upload.pickPhotos")).Append("</span>")
      .Append("<small>").Append(Text(ctx, materialToo ? "verein.upload.pickFilesHint" : "verein.upload.pickPhotosHint")).Append("</small></label>");
    // The script adds one tile per file to vm-up-tiles and writes remaining, done and failed
    // counts into vm-up-status; both must exist inside the form.
    sb.Append("<div class=\"vm-up-tiles\" aria-live=\"polite\"></div><p class=\"vm-up-status\" role=\"status\"></p>");
    // Weitere Angaben, eingeklappt.
    sb.Append("<details class=\"vm-up-more\"><summary>").Append(Text(ctx, "verein.upload.options")).Append("</summary>");
    if (fixedEvent is null)
    {
      // Besides the numeric ids of choices the event value can be auto or 0; auto comes first and
      // is therefore preselected.
      sb.Append("<label class=\"vm-field\"><span>").Append(Text(ctx, "verein.upload.event")).Append("</span><select name=\"event\"><option value=\"auto\">")
        .Append(Text(ctx, "verein.upload.eventAuto"))
        .Append("</option><option value=\"0\">")
        .Append(Text(ctx, "verein.upload.eventNone"))
        .Append("</option>");
      foreach (var e in choices)
        sb.Append("<option value=\"").Append(e.Id).Append("\">").Append(V.H(e.Title + " – " + V.Date(ctx, e.Starts))).Append("</option>");
      sb.Append("</select></label>");
    }
    // kind is always sent: as a select when material is allowed, else as a hidden photo value.
    if (materialToo)
      sb.Append("<label class=\"vm-field\"><span>").Append(Text(ctx, "verein.upload.whatIsIt")).Append("</span><select name=\"kind\"><option value=\"photo\">")
        .Append(Text(ctx, "verein.upload.kindPhoto")).Append("</option><option value=\"material\">")
        .Append(Text(ctx, "verein.upload.kindMaterial")).Append("</option></select></label>");
    else
      sb.Append("<input type=\"hidden\" name=\"kind\" value=\"photo\">");
    // The private checkbox sends 1 only when checked; the script also leaves it out when
    // unchecked, just like a normal submit.
    sb.Append("<label class=\"vm-check\"><input type=\"checkbox\" name=\"private\" value=\"1\"> <span>").Append(Text(ctx, "verein.upload.private")).Append("</span></label></details>");
    // The rules text gets the limit from VereinSettings.MaxBytes passed through V.Size; the
    // paragraph stays open so the approval note can follow.
    sb.Append("<p class=\"vm-muted small\">").Append(Text(ctx, "verein.upload.rules", V.Size(ctx, VereinSettings.MaxBytes(ctx))));
    // A leading space separates the approval note from the rules sentence.
    if (ctx.Settings.GetBool("uploadApproval") && !board)
      sb.Append(' ').Append(Text(ctx, "verein.upload.approval"));
    // Ohne Skript wird das Formular mit dem Knopf klassisch abgeschickt.
    sb.Append("</p><noscript><button class=\"vm-btn\" type=\"submit\">").Append(Text(ctx, "verein.upload.submit")).Append("</button></noscript></form>").Append(Script);
    // Script waits out a 429 reply or a network error until shortly after the next full minute and
    // retries the same file. Example: at second 20 it waits 41 seconds plus 500 ms, and at second
    // 0 or 1 the modulo gives 1 or falls back to 1, so 1.5 seconds.
    return sb.ToString();
  }

  /// Die Hochlade-Seite (/hochladen). ?termin= hält den Termin vorausgewählt;
  /// die schon sichtbaren Bilder dazu stehen darunter.
  public static string Page(IPluginContext ctx, Event? e, IReadOnlyList<Event> choices,
                            IReadOnlyList<Upload> visibleOfEvent, bool board, string doneUrl)
  {
    // Page always calls Panel with materialToo false, so this route offers photos only and kind
    // goes out as a hidden photo field.
    var sb = new StringBuilder();
    // Without an event no heading card is written; the kicker shows e.Kind, or the translated
    // event word when Kind is empty.
    if (e is not null)
      sb.Append("<section class=\"vm-card vm-up-event\"><p class=\"vm-kicker\">").Append(V.H(e.Kind.Length > 0 ? e.Kind : ctx.T("verein.upload.event"))).Append("</p><h2>")
        .Append(V.H(e.Title)).Append("</h2><p class=\"vm-muted\">").Append(V.H(V.When(ctx, e.Starts, true)))
        .Append(e.Place.Length > 0 ? " · " + V.H(e.Place) : "").Append("</p></section>");
    // Der Fertig-Link wird nach der letzten Datei gezeigt — ohne Seitenwechsel.
    sb.Append("<section class=\"vm-card\">").Append(Panel(ctx, e, choices, board, false))
      .Append("<p class=\"vm-up-done\" hidden><a class=\"vm-btn\" href=\"").Append(V.H(doneUrl))
      .Append("\"><i class=\"ti ti-check\"></i> ").Append(V.H(ctx.T("verein.upload.doneView"))).Append("</a></p></section>");
    // The heading counts every visible upload, but at most 18 thumbnails from
    // VereinPublic.ThumbHtml are shown, in list order.
    if (e is not null && visibleOfEvent.Count > 0)
      sb.Append("<section class=\"vm-card\"><h2><i class=\"ti ti-photo\"></i> ")
        .Append(V.H(ctx.T("verein.upload.already", visibleOfEvent.Count)))
        .Append("</h2><div class=\"vm-thumbs\">").Append(string.Concat(visibleOfEvent.Take(18).Select(VereinPublic.ThumbHtml))).Append("</div></section>");
    return sb.ToString();
  }

  /// Übersetzter, HTML-maskierter Text.
  static string Text(IPluginContext ctx, string key, params object?[] args) => V.H(ctx.T(key, args));
}
