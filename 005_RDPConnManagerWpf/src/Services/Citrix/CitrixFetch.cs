/*
 * Builds the JavaScript that a WebView2 host injects into a Citrix portal page, and defines the
 * data that passes between host and page. Each script embeds the host's values as JSON string
 * literals and checks the page origin. It reports back through window.chrome.webview.postMessage,
 * with the nonce attached as rcm so that answers can be matched to their run. Autofill fills logon
 * fields on a half-second timer, SubmitCode enters a one-time code once, and Fetch runs a
 * same-origin request whose answer fields mirror CitrixFetchResult. CitrixSession carries a node's
 * credentials and settings for a portal window until Clear drops the password.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>A request relayed to the page; the page resolves <see cref="Url"/> against its own address, the token is substituted in the page.</summary>
public sealed record CitrixFetchRequest(string Method, Uri Url, string? Body, string Accept);

/// <summary>The outcome of a relayed request; fields mirror the answer message of the injected script.</summary>
public sealed record CitrixFetchResult(bool Ok, int Status, string ContentType, string Text, string Error, string? FinalUrl)
{
    /// <summary>
    /// Builds a failed result with status 0, empty content type and text, and no final URL,
    /// carrying only the error message.
    /// </summary>
    public static CitrixFetchResult Failed(string error) => new(false, 0, "", "", error, null);
}

/// <summary>
/// Each method returns a self-invoking function expression as a string. Values reach it only
/// through Js, so quotes or line breaks in a password or code cannot end a script literal early.
/// </summary>
public static class CitrixScripts
{
    /// <summary>
    /// Serializes to a JSON string literal, quotes included; null becomes "", so an absent LOGIN or
    /// PASS is falsy in the script and that field is skipped.
    /// </summary>
    private static string Js(string? value) => System.Text.Json.JsonSerializer.Serialize(value ?? "");

    /// <summary>
    /// Autofill script. Fills a visible username and password field and reports it to the host; with <paramref name="allowSubmit"/> it also clicks
    /// <b>log on</b> once. The script stops after ten minutes or when the origin changes; a new run replaces the previous one.
    /// </summary>
    public static string Autofill(string nonce, string origin, string? login, string? password, bool allowSubmit, RDPConnManager.Models.CitrixMfaMode mfa)
    {
        // The interval handle lives in window.__rcmCitrixWatch, so a new run clears the old timer,
        // and ticks stop after 600000 ms or on an origin change. Without a known password field, a
        // tick takes any visible password input matching no OTP selector. Fields filled by this
        // run or already holding a value are skipped; a replaced field is refilled at most three
        // more times. Log on is clicked only on the first fill, with a password, a filled or
        // absent user field and no OTP field, and SUBMIT is then cleared. Values go through the
        // prototype setter plus input and change events, so page scripts see them.
        return $@"(function () {{
  var N = {Js(nonce)}, ORIGIN = {Js(origin)}, LOGIN = {Js(login)}, PASS = {Js(password)}, SUBMIT = {(allowSubmit ? "true" : "false")}, MFA = {(int)mfa};
  if (location.origin !== ORIGIN) return;
  if (window.__rcmCitrixWatch) {{ clearInterval(window.__rcmCitrixWatch); }}
  function send(o) {{ o.rcm = N; try {{ window.chrome.webview.postMessage(o); }} catch (e) {{ }} }}
  function vis(e) {{ return !!e && !e.disabled && !e.readOnly && e.type !== 'hidden' && (e.offsetParent !== null || e.getClientRects().length > 0); }}
  function q(list, root) {{
    for (var i = 0; i < list.length; i++) {{
      var all; try {{ all = (root || document).querySelectorAll(list[i]); }} catch (e) {{ continue; }}
      for (var j = 0; j < all.length; j++) if (vis(all[j])) return all[j];
    }}
    return null;
  }}
  function setv(e, v) {{
    var d = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value');
    e.focus(); d.set.call(e, v);
    e.dispatchEvent(new Event('input', {{ bubbles: true }})); e.dispatchEvent(new Event('change', {{ bubbles: true }}));
  }}
  var USER = ['#login', 'input[name=""login""]', '#username', 'input[name=""username""]', '#user', 'input[name=""user""]', 'input[autocomplete=""username""]'];
  var PASSF = ['#passwd', 'input[name=""passwd""]', '#password', 'input[name=""password""]', 'input[autocomplete=""current-password""]'];
  var OTP = ['#passwd1', 'input[name=""passwd1""]', 'input[autocomplete=""one-time-code""]', '#otp', 'input[name=""otp""]', 'input[name*=""otp"" i]',
             'input[name*=""passcode"" i]', 'input[name*=""token"" i]', '#response', 'input[name=""response""]'];
  var BUTTONS = ['#nsg-x1-logon-button', '#Log_On', '#loginBtn', 'input[type=""submit""]', 'button[type=""submit""]'];
  function generic() {{
    var p = q(['input[type=""password""]']);
    if (!p) return null;
    var t = q(['input[type=""text""]', 'input[type=""email""]', 'input:not([type])'], p.form || document);
    return {{ u: t, p: p }};
  }}
  function submit(field) {{
    var b = q(BUTTONS, field && field.form ? field.form : document) || q(BUTTONS);
    if (b) {{ b.click(); return true; }}
    if (field && field.form) {{ if (field.form.requestSubmit) field.form.requestSubmit(); else field.form.submit(); return true; }}
    return false;
  }}
  var filled = null, refills = 0, otpSeen = false, started = Date.now();
  function tick() {{
    if (location.origin !== ORIGIN || Date.now() - started > 600000) {{ clearInterval(window.__rcmCitrixWatch); return; }}
    var u = q(USER), p = q(PASSF);
    if (!p) {{ var g = generic(); if (g && !OTP.some(function (s) {{ try {{ return g.p.matches(s); }} catch (e) {{ return false; }} }})) {{ u = u || g.u; p = g.p; }} }}
    var o = q(OTP); if (o === p) o = null;
    if (o && !otpSeen) {{ otpSeen = true; send({{ type: 'otpField' }}); }}
    if (!p || p === filled || p.value) return;
    if (filled && ++refills > 3) return;
    if (u && LOGIN && !u.value) setv(u, LOGIN);
    if (PASS) setv(p, PASS);
    var again = !!filled; filled = p;
    var sent = false;
    if (SUBMIT && !again && PASS && (!u || u.value) && !o) {{ sent = submit(p); SUBMIT = false; }}
    send({{ type: again ? 'refilled' : 'filled', user: !!u, otp: !!o, submitted: sent }});
  }}
  window.__rcmCitrixWatch = setInterval(tick, 500);
  tick();
}})();";
    }

    /// <summary>
    /// Submits a one-time password on the page of the identity provider, after the code has been asked for. Requires an explicitly provided
    /// answer (<paramref name="code"/>), autofill never generates one.
    /// </summary>
    public static string SubmitCode(string nonce, string origin, string code)
    {
        // Runs once rather than on a timer and always answers with a 'code' message. On failure
        // that is ok false with reason 'origin' or 'nofield'; on success it is ok true, with
        // submitted telling whether a button or form was found. Without a known OTP field, it
        // takes the single visible empty input, and only when no #login or #username element
        // exists. With two candidates, say a code box and a search box, it gives up.
        return $@"(function () {{
  var N = {Js(nonce)}, ORIGIN = {Js(origin)}, CODE = {Js(code)};
  function send(o) {{ o.rcm = N; try {{ window.chrome.webview.postMessage(o); }} catch (e) {{ }} }}
  if (location.origin !== ORIGIN) {{ send({{ type: 'code', ok: false, reason: 'origin' }}); return; }}
  function vis(e) {{ return !!e && !e.disabled && !e.readOnly && e.type !== 'hidden' && (e.offsetParent !== null || e.getClientRects().length > 0); }}
  function q(list, root) {{
    for (var i = 0; i < list.length; i++) {{
      var all; try {{ all = (root || document).querySelectorAll(list[i]); }} catch (e) {{ continue; }}
      for (var j = 0; j < all.length; j++) if (vis(all[j])) return all[j];
    }}
    return null;
  }}
  var OTP = ['#passwd1', 'input[name=""passwd1""]', 'input[autocomplete=""one-time-code""]', '#otp', 'input[name=""otp""]', 'input[name*=""otp"" i]',
             'input[name*=""passcode"" i]', 'input[name*=""token"" i]', '#response', 'input[name=""response""]'];
  var f = q(OTP);
  if (!f) {{
    // Separate code page with an unknown field name: the only visible empty field on a page without a login field
    var all = Array.prototype.filter.call(document.querySelectorAll('input[type=""password""],input[type=""text""],input[type=""tel""],input[type=""number""],input:not([type])'), vis);
    if (all.length === 1 && !all[0].value && !document.querySelector('#login,#username')) f = all[0];
  }}
  if (!f) {{ send({{ type: 'code', ok: false, reason: 'nofield' }}); return; }}
  var d = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value');
  f.focus(); d.set.call(f, CODE);
  f.dispatchEvent(new Event('input', {{ bubbles: true }})); f.dispatchEvent(new Event('change', {{ bubbles: true }}));
  var b = q(['#nsg-x1-logon-button', '#Log_On', '#loginBtn', 'input[type=""submit""]', 'button[type=""submit""]'], f.form || document);
  if (b) b.click(); else if (f.form) {{ if (f.form.requestSubmit) f.form.requestSubmit(); else f.form.submit(); }}
  send({{ type: 'code', ok: true, submitted: !!(b || f.form) }});
}})();";
    }

    /// <summary>
    /// Relays an HTTP request to the page of the Citrix portal, so the logon cookies come with the request. "__RCM_CSRF__" is substituted in the
    /// URL with the value of the CsrfToken cookie, if any.
    /// </summary>
    public static string Fetch(string nonce, string id, CitrixFetchRequest request)
    {
        // The page resolves this against location.href and answers with error 'origin' when the
        // result leaves the page's origin, so the request only reaches the portal's own host.
        var url = Js(request.Url.AbsoluteUri);
        var method = Js(request.Method);
        // A null body becomes the bare literal null rather than a string, so the script sends no
        // body and no form Content-Type. An empty string still counts as a body.
        var body = request.Body == null ? "null" : Js(request.Body);
        var accept = Js(request.Accept);
        // The script splits the href on this placeholder and joins the pieces with the URL-encoded
        // CsrfToken cookie value. Without that cookie the placeholder is replaced by an empty
        // string. Underscores pass unescaped through AbsoluteUri and URL, so the placeholder
        // survives to that point.
        var token = Js("__RCM_CSRF__");
        // The answer is a 'fetch' message carrying ID, so several pending requests can be told
        // apart. Text is cut to 1048576 characters, finalUrl drops the query string, and csrf
        // tells whether a token cookie was present. An HTTP error status still yields ok true;
        // only network failures and thrown exceptions yield ok false with the message text.
        return $@"(function () {{
  var N = {Js(nonce)}, ID = {Js(id)}, URLS = {url}, METHOD = {method}, BODY = {body}, ACCEPT = {accept};
  function send(o) {{ o.rcm = N; o.id = ID; o.type = 'fetch'; try {{ window.chrome.webview.postMessage(o); }} catch (e) {{ }} }}
  try {{
    var full = new URL(URLS, location.href);
    if (full.origin !== location.origin) {{ send({{ ok: false, error: 'origin' }}); return; }}
    var m = document.cookie.match(/(?:^|;\s*)CsrfToken=([^;]*)/);
    var csrf = m ? decodeURIComponent(m[1]) : '';
    var href = full.href.split({token}).join(encodeURIComponent(csrf));
    var h = {{ 'X-Citrix-IsUsingHTTPS': 'Yes', 'X-Requested-With': 'XMLHttpRequest', 'Accept': ACCEPT }};
    if (csrf) h['Csrf-Token'] = csrf;
    if (BODY !== null) h['Content-Type'] = 'application/x-www-form-urlencoded; charset=UTF-8';
    fetch(href, {{ method: METHOD, credentials: 'same-origin', headers: h, body: BODY, cache: 'no-store', redirect: 'follow' }})
      .then(function (r) {{
        return r.text().then(function (t) {{
          send({{ ok: true, status: r.status, contentType: r.headers.get('content-type') || '', csrf: !!csrf,
                 finalUrl: (r.url || '').split('?')[0], text: t.length > 1048576 ? t.substring(0, 1048576) : t }});
        }});
      }})
      .catch(function (e) {{ send({{ ok: false, error: String((e && e.message) || e) }}); }});
  }} catch (e) {{ send({{ ok: false, error: String((e && e.message) || e) }}); }}
}})();";
    }
}

/// <summary>A selectable credential and its value.</summary>
public sealed class CitrixCopyValue(string label, string value)
{
    public string Label { get; } = label;
    public string Value { get; } = value;
    /// <summary>
    /// List controls that show this object display only the label, never the value.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Everything a Citrix portal window needs; the password only ever lives in memory.</summary>
public sealed class CitrixSession
{
    /// <summary>
    /// Login is computed once here by CitrixPortal.LoginFor from username and domain, while the
    /// password is stored as given.
    /// </summary>
    public CitrixSession(string nodeId, string nodeName, string portalText, string? username, string? domain, string? password,
                         RDPConnManager.Models.CitrixSettings settings, IReadOnlyList<CitrixCopyValue> copyFields, bool copyAllowed)
    {
        NodeId = nodeId;
        NodeName = nodeName;
        PortalText = portalText;
        Login = CitrixPortal.LoginFor(username, domain);
        Password = password;
        Settings = settings;
        CopyFields = copyFields;
        CopyAllowed = copyAllowed;
    }

    public string NodeId { get; }
    public string NodeName { get; }
    public string PortalText { get; }
    public string Login { get; }
    /// <summary>
    /// The setter is private, so after construction only Clear changes the password, and only to
    /// null.
    /// </summary>
    public string? Password { get; private set; }
    public RDPConnManager.Models.CitrixSettings Settings { get; }
    public IReadOnlyList<CitrixCopyValue> CopyFields { get; }
    public bool CopyAllowed { get; }
    /// <summary>
    /// Init-only: it can be set only in an object initializer and stays null otherwise.
    /// </summary>
    public Action<string, string>? Audit { get; init; }

    /// <summary>Clears the password.</summary>
    public void Clear() => Password = null;
    /// <summary>
    /// Returns the node name, so a session shows up in lists by its node.
    /// </summary>
    public override string ToString() => NodeName;
}

/// <summary>An application or desktop of a Citrix Storefront store.</summary>
public sealed record CitrixResource(string Id, string Name, bool IsDesktop, string LaunchUrl, string? LaunchStatusUrl, string Path);

/// <summary>A best match, the candidate resources and the kind of match.</summary>
public sealed record CitrixResourceMatch(CitrixResource Resource, IReadOnlyList<CitrixResource> Candidates, CitrixMatchKind Kind);
