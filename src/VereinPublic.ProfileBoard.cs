/*
 * Builds the member area's profile page, its calendar-feed card and the board's per-document
 * answer overview as HTML strings. Each page handler starts with GateAsync and ends in ShellAsync.
 * ProfileAsync first handles the posted action (profile, photo, nophoto, calendar, password);
 * success answers with a redirect carrying an ok marker, and only a GET or a failed action falls
 * through to render the page. The avatar gets the id vm-photo-preview so that the inline script,
 * through data-vm-photo, shows the shrunken upload there. BoardAsync counts, for each document,
 * which active people in its audience have answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Verein;

/// <summary>
/// The member area (/mitglied): tile grid, profile, calendar feed and the board's answer
/// overview. Reads the login the CMS member login already sets – the plugin holds no passwords.
/// </summary>
public static partial class VereinPublic
{
	/// <summary>"Subscribe to my own calendar" card on the profile: the private feed for the
	/// logged-in member, a create button the first time, and a token rotation
	/// for when the webcal URL has leaked. The webcal:// URLs open the device's calendar app
	/// directly; the https:// URL shows right away as the copy-and-paste fallback.</summary>
	static string CalendarCard(IPluginContext ctx, Person p)
	{
		string origin = VereinMail.Origin(ctx);
		string Webcal(string path) => (origin.StartsWith("https://", StringComparison.Ordinal)
			? "webcal://" + origin["https://".Length..]
			: origin.Replace("http://", "webcal://")) + path;
		var b = new StringBuilder($"<section class=\"vm-card\"><h2><i class=\"ti ti-calendar-plus\"></i> {V.H(ctx.T("verein.pub.cal.title"))}</h2>");
		b.Append($"<p class=\"vm-muted\">{V.H(ctx.T("verein.pub.cal.lead"))}</p>");
		// A token of exactly 40 characters counts as existing. Any other length, including an
		// empty token, shows the create button instead. Both buttons post the same "calendar"
		// action.
		if (p.CalToken.Length == 40)
		{
			// The same feed path appears twice: behind the webcal link, and as origin plus path in
			// the copy text.
			string feed = VereinIcal.PersonalFeed(p.CalToken);
			b.Append($"<p><strong>{V.H(ctx.T("verein.pub.cal.mine"))}</strong> {V.H(ctx.T("verein.pub.cal.mineNote"))}</p>"
				+ $"<p class=\"vm-actions\"><a class=\"vm-btn\" href=\"{V.H(Webcal(feed))}\"><i class=\"ti ti-calendar-plus\"></i> {V.H(ctx.T("verein.pub.cal.subscribe"))}</a></p>"
				+ $"<p class=\"vm-muted\" style=\"word-break:break-all\">{V.H(ctx.T("verein.pub.cal.copy"))} {V.H(origin + feed)}</p>"
				+ $"<p class=\"vm-muted\">{V.H(ctx.T("verein.pub.cal.secret"))} ");
			// The rotate form sits inside the paragraph opened just above, and closes that
			// paragraph after itself. data-confirm asks the member first, because a new token
			// stops the current URL from working.
			b.Append($"<form method=\"post\" class=\"vm-inline\" data-confirm=\"{V.H(ctx.T("verein.pub.cal.newConfirm"))}\">{ctx.Antiforgery}<input type=\"hidden\" name=\"action\" value=\"calendar\"><button class=\"vm-link-btn\" type=\"submit\" style=\"font-size:14px;text-decoration:underline\">{V.H(ctx.T("verein.pub.cal.new"))}</button></form></p>");
		}
		else
		{
			b.Append($"<form method=\"post\" class=\"vm-form\">{ctx.Antiforgery}<input type=\"hidden\" name=\"action\" value=\"calendar\">"
				+ $"<button class=\"vm-btn\" type=\"submit\"><i class=\"ti ti-calendar-plus\"></i> {V.H(ctx.T("verein.pub.cal.create"))}</button></form>");
		}
		// The public calendar link is always shown, whether or not the member has a personal
		// token.
		b.Append($"<p class=\"vm-muted\">{V.H(ctx.T("verein.pub.cal.publicOnly"))} <a href=\"{V.H(Webcal("/verein/termine.ics"))}\">{V.H(ctx.T("verein.pub.cal.subscribeLower"))}</a>.</p></section>");
		return b.ToString();
	}

	/// <summary>/mitglied/profil – the own data, photo, password and calendar feed.</summary>
	static async Task<PluginResult> ProfileAsync(IPluginContext ctx, CancellationToken ct)
	{
		// GateAsync yields either a Who or a result to return as is; the who! below relies on Who
		// being set whenever result is null.
		var (who, result) = await GateAsync(ctx, ct);
		if (result is not null) return result;
		var store = new VereinStore(ctx.Data);
		Person p = who!.Person;
		string? error = null;
		// The POST branches are tried in order. Each success redirects to a GET with an ok marker,
		// so reloading the page does not submit again.
		if (ctx.Request.IsPost && ctx.Request.Action == "profile")
		{
			// Only phone, street, zip and city can be written here. The limits 40/120/10/80 match
			// the maxlength attributes of the form that posts this action.
			await store.People.UpdateAsync(p.Id, new Dictionary<string, object?> { ["phone"] = V.Clip(ctx.Request.F("phone"), 40), ["street"] = V.Clip(ctx.Request.F("street"), 120), ["zip"] = V.Clip(ctx.Request.F("zip"), 10), ["city"] = V.Clip(ctx.Request.F("city"), 80) }, ct);
			return PluginResult.Redirect("/mitglied/profil?ok=profil");
		}
		// Both the upload button and the remove button post to this branch; the button's
		// name/value pair decides which path runs.
		if (ctx.Request.IsPost && ctx.Request.Action is "photo" or "nophoto")
		{
			if (ctx.Request.Action == "nophoto")
			{
				await VereinPhoto.RemoveAsync(ctx, store, p, ct);
				return PluginResult.Redirect("/mitglied/profil?ok=foto");
			}
			// SaveAsync returns null on success. A returned message is kept in error, and the page
			// is rendered with it instead of redirecting.
			error = await VereinPhoto.SaveAsync(ctx, store, p, ctx.Request.File("photo"), ct);
			if (error is null) return PluginResult.Redirect("/mitglied/profil?ok=foto");
		}
		if (ctx.Request.IsPost && ctx.Request.Action == "calendar")
		{
			// A fresh token also disables the old URL – for when it has leaked.
			await store.People.UpdateAsync(p.Id, new Dictionary<string, object?> { ["cal_token"] = VereinIcal.NewToken() }, ct);
			return PluginResult.Redirect("/mitglied/profil?ok=kalender");
		}
		// The checks run cheapest first. For example, "abc" fails the length test and
		// ChangePasswordAsync is never called. A false result from ChangePasswordAsync is shown as
		// the wrong-current-password message.
		if (ctx.Request.IsPost && ctx.Request.Action == "password")
		{
			string pw = ctx.Request.F("new");
			if (pw.Length < 8) error = ctx.T("verein.pub.err.pwShort");
			else if (pw != ctx.Request.F("repeat")) error = ctx.T("verein.pub.err.pwMismatch");
			else if (!await ctx.Members.ChangePasswordAsync(p.MemberId, ctx.Request.F("current"), pw, ct)) error = ctx.T("verein.pub.err.pwWrong");
			else return PluginResult.Redirect("/mitglied/profil?ok=passwort");
		}
		// Data is loaded after the POST handling, so a page rendered after a failed action shows
		// the stored values.
		IReadOnlyList<Answer> answers = await store.AnswersOfMemberAsync(p.MemberId, ct);
		// Documents from both DocsAsync calls go into one map, so that answers to any document can
		// find a title. ToDictionary needs the two lists to share no Id.
		Dictionary<long, Doc> docs = (await store.DocsAsync(false, ct)).Concat(await store.DocsAsync(true, ct)).ToDictionary(d => d.Id);
		// The page opens with Notice, followed by the error box when an action failed.
		var sb = new StringBuilder(Notice(ctx));
		if (error is not null) sb.Append(Err(error));
		// Profile photo: preview + upload form – shrunk in the browser to max. 800 px, JPEG.
		sb.Append($"<section class=\"vm-card vm-photo-card\"><h2>{V.H(ctx.T("verein.pub.profilePhoto"))}</h2><div class=\"vm-photo-row\">"
			+ VereinPhoto.Avatar(p, "/mitglied/foto/" + p.Id, Initials(p), 96).Replace("class=\"vm-avatar", "id=\"vm-photo-preview\" class=\"vm-avatar")
			+ $"<form method=\"post\" enctype=\"multipart/form-data\" class=\"vm-form\">{ctx.Antiforgery}"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.newPhoto"))}</span><input type=\"file\" name=\"photo\" accept=\"image/*\" data-vm-photo=\"#vm-photo-preview\" required></label>"
			+ $"<div class=\"vm-actions\"><button class=\"vm-btn\" type=\"submit\" name=\"action\" value=\"photo\">{V.H(ctx.T("verein.pub.upload"))}</button>"
			+ (p.Photo.Length > 0 ? $"<button class=\"vm-btn ghost\" type=\"submit\" name=\"action\" value=\"nophoto\" formnovalidate data-confirm=\"{V.H(ctx.T("verein.pub.removePhotoConfirm"))}\">{V.H(ctx.T("verein.pub.remove"))}</button>" : "")
			+ $"</div></form></div><p class=\"vm-muted\">{V.H(ctx.T("verein.pub.photoNote"))}</p></section>"
			+ "<script>(function(){document.querySelectorAll('input[type=file][data-vm-photo]').forEach(function(inp){\r\n"
			+ "inp.addEventListener('change',function(){var f=inp.files&&inp.files[0];if(!f||!window.DataTransfer||!window.createImageBitmap)return;\r\n"
			+ "createImageBitmap(f,{imageOrientation:'from-image'}).then(function(bmp){var max=800,s=Math.min(1,max/Math.max(bmp.width,bmp.height));\r\n"
			+ "var c=document.createElement('canvas');c.width=Math.round(bmp.width*s);c.height=Math.round(bmp.height*s);c.getContext('2d').drawImage(bmp,0,0,c.width,c.height);\r\n"
			+ "c.toBlob(function(b){if(!b)return;var dt=new DataTransfer();dt.items.add(new File([b],'profilbild.jpg',{type:'image/jpeg'}));inp.files=dt.files;\r\n"
			+ "var pv=document.querySelector(inp.getAttribute('data-vm-photo'));if(pv){pv.innerHTML='';var i=new Image();i.src=URL.createObjectURL(b);pv.appendChild(i);pv.classList.add('has-photo');}},'image/jpeg',0.85);\r\n"
			+ "}).catch(function(){});});});})();</script>");
		// Name, e-mail, membership kind and roles are shown read-only; an empty role list shows a
		// dash.
		sb.Append($"<div class=\"vm-grid2\"><section class=\"vm-card\"><h2>{V.H(ctx.T("verein.pub.myDetails"))}</h2><dl class=\"vm-facts\"><dt>{V.H(ctx.T("verein.pub.col.name"))}</dt><dd>{V.H(p.Name)}</dd>"
			+ $"<dt>{V.H(ctx.T("verein.pub.mail"))}</dt><dd>{V.Mail(p.Email)}</dd><dt>{V.H(ctx.T("verein.pub.membership"))}</dt><dd>{V.H(p.Passive ? ctx.T("verein.pub.passiveLong") : ctx.T("verein.pub.active"))}</dd>"
			+ $"<dt>{V.H(ctx.T("verein.pub.roles"))}</dt><dd>{V.H(p.Roles.Count > 0 ? string.Join(", ", p.Roles) : "–")}</dd>");
		// Joined and Born are optional; an empty string leaves the row out.
		if (p.Joined.Length > 0) sb.Append($"<dt>{V.H(ctx.T("verein.pub.memberSince"))}</dt><dd>{V.H(V.Date(ctx, p.Joined))}</dd>");
		if (p.Born.Length > 0) sb.Append($"<dt>{V.H(ctx.T("verein.pub.birthday"))}</dt><dd>{V.H(V.Date(ctx, p.Born))}</dd>");
		// Board-defined extra fields: only the ones that actually hold a value – an
		// empty list reads more cleanly than a wall of blanks.
		foreach (VereinSettings.Field f in VereinSettings.Fields(ctx))
			if (p.Extra.TryGetValue(f.Label, out string? v) && v.Length > 0)
				sb.Append($"<dt>{V.H(f.Label)}</dt><dd>{V.H(v)}</dd>");
		// The form is filled with the current values, and its hidden action "profile" selects the
		// update branch above.
		sb.Append($"</dl><form method=\"post\" class=\"vm-form\">{ctx.Antiforgery}<input type=\"hidden\" name=\"action\" value=\"profile\">"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.phone"))}</span><input name=\"phone\" type=\"tel\" value=\"{V.H(p.Phone)}\" maxlength=\"40\"></label>"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.street"))}</span><input name=\"street\" value=\"{V.H(p.Street)}\" maxlength=\"120\" autocomplete=\"street-address\"></label>"
			+ $"<div class=\"vm-row2\"><label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.zip"))}</span><input name=\"zip\" value=\"{V.H(p.Zip)}\" maxlength=\"10\" autocomplete=\"postal-code\"></label>"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.city"))}</span><input name=\"city\" value=\"{V.H(p.City)}\" maxlength=\"80\" autocomplete=\"address-level2\"></label></div>"
			+ $"<button class=\"vm-btn\" type=\"submit\">{V.H(ctx.T("verein.pub.save"))}</button></form><p class=\"vm-muted\">{V.H(ctx.T("verein.pub.changeViaBoard"))}</p></section>");
		// minlength="8" on the inputs mirrors the server's length check. The server check still
		// applies when the browser skips validation.
		sb.Append($"<section class=\"vm-card\"><h2>{V.H(ctx.T("verein.pub.changePassword"))}</h2><form method=\"post\" class=\"vm-form\">{ctx.Antiforgery}<input type=\"hidden\" name=\"action\" value=\"password\">"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.pwCurrent"))}</span><input name=\"current\" type=\"password\" autocomplete=\"current-password\" required></label>"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.pwNew"))}</span><input name=\"new\" type=\"password\" autocomplete=\"new-password\" minlength=\"8\" required></label>"
			+ $"<label class=\"vm-field\"><span>{V.H(ctx.T("verein.pub.pwRepeat"))}</span><input name=\"repeat\" type=\"password\" autocomplete=\"new-password\" minlength=\"8\" required></label>"
			+ $"<button class=\"vm-btn\" type=\"submit\">{V.H(ctx.T("verein.pub.changePassword"))}</button></form></section></div>");
		// Personal calendar feed: subscribe once, read forever.
		sb.Append(CalendarCard(ctx, p));

		// Two-factor login (TOTP): status plus the link to the security page.
		bool tfaOn = HasTwoFactor(ctx.Member);
		// tfaOn switches the badge, its text, the button style (ghost when on) and the button
		// label. returnUrl is escaped, so /mitglied/profil is sent as %2Fmitglied%2Fprofil.
		sb.Append($"<section class=\"vm-card\"><h2><i class=\"ti ti-shield-lock\"></i> {V.H(ctx.T("verein.pub.tfa.title"))}</h2>"
			+ $"<p>{(tfaOn ? $"<span class=\"vm-badge ok\">{V.H(ctx.T("verein.pub.tfa.on"))}</span> {V.H(ctx.T("verein.pub.tfa.onText"))}" : $"<span class=\"vm-badge warn\">{V.H(ctx.T("verein.pub.tfa.off"))}</span> {V.H(ctx.T("verein.pub.tfa.offText"))}")}</p>"
			+ $"<p><a class=\"vm-btn{(tfaOn ? " ghost" : "")}\" href=\"/anmelden/sicherheit?returnUrl={Uri.EscapeDataString("/mitglied/profil")}\">{V.H(ctx.T(tfaOn ? "verein.pub.tfa.manage" : "verein.pub.tfa.setup"))}</a></p></section>");

		// A guardian sees the children linked to them.
		IReadOnlyList<Person> kids = VereinStore.ChildrenOf(await store.PeopleAsync(ct), p).ToList();
		// The section only appears when ChildrenOf finds at least one child for this person.
		if (kids.Count > 0)
		{
			// Each child shows the name, plus the birth date and roles only when present.
			sb.Append($"<section class=\"vm-card\"><h2><i class=\"ti ti-mood-kid\"></i> {V.H(ctx.T("verein.pub.myChildren"))}</h2><ul class=\"vm-list\">"
				+ string.Concat(kids.Select(k => $"<li><span style=\"padding:10px 12px;background:var(--vm-soft);border-radius:10px;display:block\"><strong>{V.H(k.Name)}</strong>"
					+ (k.Born.Length > 0 ? " · " + V.H(ctx.T("verein.pub.bornOn", V.Date(ctx, k.Born))) : "") + (k.Roles.Count > 0 ? " · " + V.H(string.Join(", ", k.Roles)) : "") + "</span></li>"))
				+ "</ul><p class=\"vm-muted\">" + V.H(ctx.T("verein.pub.childrenNote")) + "</p></section>");
		}
		// Lists every answer this member gave, archived documents included, because the docs map
		// covers both lists.
		sb.Append($"<section class=\"vm-card\"><h2>{V.H(ctx.T("verein.pub.myConfirmations"))}</h2>");
		if (answers.Count == 0) sb.Append($"<p class=\"vm-muted\">{V.H(ctx.T("verein.pub.noneYet"))}</p>");
		else
		{
			sb.Append($"<table class=\"vm-table\"><thead><tr><th>{V.H(ctx.T("verein.pub.col.doc"))}</th><th>{V.H(ctx.T("verein.pub.col.answer"))}</th><th>{V.H(ctx.T("verein.pub.when"))}</th></tr></thead><tbody>");
			// Newest answers come first.
			foreach (Answer a in answers.OrderByDescending(a => a.At))
			{
				// An answer whose document is in neither list shows its id instead, e.g. "#17".
				docs.TryGetValue(a.DocId, out Doc? d);
				// "accepted" with a signature shows the signed-as text; "accepted" without one
				// shows confirmed; any other status shows declined.
				sb.Append($"<tr><td>{V.H(d?.Title ?? "#" + a.DocId)}</td><td>{V.H(a.Status == "accepted" ? (a.Signature.Length > 0 ? ctx.T("verein.pub.signedAs", a.Signature) : ctx.T("verein.pub.confirmed")) : ctx.T("verein.pub.declined"))}</td><td>{V.H(V.Stamp(ctx, a.At))}</td></tr>");
			}
			sb.Append("</tbody></table>");
		}
		sb.Append("</section>");
		// "profile" is passed to ShellAsync as the key for this page.
		return await ShellAsync(ctx, who, "profile", ctx.T("verein.pub.myProfile"), sb.ToString(), ct);
	}

	/// <summary>/mitglied/vorstand – answer overview for all non-archived documents.</summary>
	static async Task<PluginResult> BoardAsync(IPluginContext ctx, CancellationToken ct)
	{
		var (who, result) = await GateAsync(ctx, ct);
		if (result is not null) return result;
		// Non-board members get NotFound rather than a refusal.
		if (!who!.Board) return PluginResult.NotFound();
		var store = new VereinStore(ctx.Data);
		// The board list is passed to Audience, which selects the people for each document.
		IReadOnlyList<string> board = VereinSettings.BoardList(ctx);
		// Only active people count – the others would only distort the counts and the percentages.
		List<Person> people = (await store.PeopleAsync(ct)).Where(p => p.Active).ToList();
		// All answers are loaded once and filtered per document in memory.
		IReadOnlyList<Answer> answers = await store.AllAnswersAsync(ct);
		// Only DocsAsync(false) is read here, matching the summary's non-archived documents.
		IReadOnlyList<Doc> docs = await store.DocsAsync(false, ct);
		var sb = new StringBuilder("<p class=\"vm-lead\">" + V.H(ctx.T("verein.pub.boardLead")) + "</p>");
		// With no documents, only the empty notice is shown and the loop adds nothing.
		if (docs.Count == 0) sb.Append($"<div class=\"vm-empty\">{V.H(ctx.T("verein.pub.noDocsYet"))}</div>");
		foreach (Doc doc in docs)
		{
			// Audience is chosen from active people only, so an inactive person's answer never
			// counts.
			IReadOnlyList<Person> audience = VereinStore.Audience(people, doc.Audience, board).ToList();
			// Answers are keyed by MemberId, one per member and document; a second answer by the
			// same member to the same document would make ToDictionary throw.
			Dictionary<long, Answer> byMember = answers.Where(a => a.DocId == doc.Id).ToDictionary(a => a.MemberId);
			// answered counts audience members with any answer, declines included, so the bar measures
			// responses, not approvals.
			int answered = audience.Count(p => byMember.ContainsKey(p.MemberId));
			// The width is computed in integers, so 2 of 3 gives 66%; an empty audience gives 0
			// instead of dividing by zero.
			sb.Append($"<details class=\"vm-card vm-details\"><summary><strong>{V.H(doc.Title)}</strong>"
				+ $"<span class=\"vm-progress\"><span style=\"width:{(audience.Count == 0 ? 0 : answered * 100 / audience.Count)}%\"></span></span><span>{V.H(ctx.T("verein.pub.nOfM", answered, audience.Count))}</span></summary>"
				+ $"<table class=\"vm-table\"><thead><tr><th>{V.H(ctx.T("verein.pub.col.name"))}</th><th>{V.H(ctx.T("verein.pub.col.answer"))}</th><th>{V.H(ctx.T("verein.pub.when"))}</th></tr></thead><tbody>");
			// Ordering by the bool puts false first, so open answers lead, then each group is
			// sorted by last name.
			foreach (Person p in audience.OrderBy(p => byMember.ContainsKey(p.MemberId)).ThenBy(p => p.Last))
			{
				// When no answer exists, a stays null; the row then shows the open badge and
				// V.Stamp receives a null time.
				byMember.TryGetValue(p.MemberId, out Answer? a);
				// Status and signature pick the badge in the same way as the member's own table.
				sb.Append($"<tr><td>{V.H(p.Name)}</td><td>{(a is null ? $"<span class=\"vm-badge warn\">{V.H(ctx.T("verein.pub.open"))}</span>" : a.Status == "accepted" ? $"<span class=\"vm-badge ok\">{V.H(ctx.T(a.Signature.Length > 0 ? "verein.pub.signed" : "verein.pub.confirmed"))}</span>" : $"<span class=\"vm-badge err\">{V.H(ctx.T("verein.pub.declined"))}</span>")}</td><td>{V.H(V.Stamp(ctx, a?.At))}</td></tr>");
			}
			sb.Append("</tbody></table></details>");
		}
		// "board" is passed to ShellAsync as the key for this page.
		return await ShellAsync(ctx, who, "board", ctx.T("verein.pub.board"), sb.ToString(), ct);
	}

	/// <summary>One tile of the overview grid: icon, label and an optional note.</summary>
	internal static string Tile(string href, string icon, string label, string? note = null, bool hot = false)
		=> $"<a class=\"vm-tile{(hot ? " hot" : "")}\" href=\"{href}\"><i class=\"ti ti-{icon}\" aria-hidden=\"true\"></i><strong>{V.H(label)}</strong>{(note is null ? "" : $"<small>{V.H(note)}</small>")}</a>";

	/// <summary>The logged-in person and whether they belong to the board.</summary>
	private sealed record Who(Person Person, bool Board);
}
