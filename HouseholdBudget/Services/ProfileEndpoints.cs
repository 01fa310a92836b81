/*
 * Serves the local profile sign-in flow: it renders the login, first-time setup and new-profile
 * pages, and it handles the form posts for login, setup, create and logout. Each POST is checked
 * for size and antiforgery token before the form is read. Login or profile creation then replaces
 * the current principal and issues an 8-hour session cookie. Setup and create answer with a
 * recovery code page rather than a redirect. Validation failures raised as
 * InvalidOperationException re-render the same page with the message, using fresh antiforgery
 * tokens.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;

namespace HouseholdBudget.Services;

public static class ProfileEndpoints
{
    public static void MapLocalProfiles(this WebApplication app)
    {
        // Before any profile exists, /login shows the setup form instead of the sign-in form.
        app.MapGet("/login", (HttpContext context, LocalProfiles profiles, IAntiforgery csrf) => Page(context, profiles, csrf, profiles.NeedsSetup ? "setup" : "login")).AllowAnonymous();
        app.MapGet("/profiles/new", (HttpContext context, LocalProfiles profiles, IAntiforgery csrf) => Page(context, profiles, csrf, "create")).RequireAuthorization();
        // Each iteration's lambda captures its own mode, so one handler body serves four routes
        // and branches on mode.
        foreach (var mode in new[] { "login", "setup", "create", "logout" })
        {
            var builder = app.MapPost("/auth/" + mode, async (HttpContext context, LocalProfiles profiles, IAntiforgery csrf) =>
            {
                context.Response.Headers.CacheControl = "no-store";
                // Oversized bodies are refused before the token check and before the form is
                // parsed.
                if (context.Request.ContentLength > 16 * 1024) return Results.BadRequest("Form is too large.");
                try { await csrf.ValidateRequestAsync(context); }
                catch (AntiforgeryValidationException) { return Results.BadRequest("This form expired. Reload the sign-in page and try again."); }
                // Logout skips form reading entirely and needs only a valid antiforgery token.
                if (mode == "logout") { profiles.SignOut(context.User); await context.SignOutAsync(); return Results.LocalRedirect("/login"); }
                var form = await context.Request.ReadFormAsync();
                try
                {
                    LocalProfile principalProfile;
                    if (mode == "login")
                    {
                        // A null result from Authenticate becomes an InvalidOperationException, so
                        // the catch below re-renders the login page with this message.
                        principalProfile = profiles.Authenticate(form["username"].ToString(), form["password"].ToString()) ?? throw new InvalidOperationException("Unable to sign in. Check your username and password; after several failed attempts, wait one minute before trying again.");
                    }
                    else
                    {
                        // Only create checks the existing user; setup passes true as the last
                        // argument to Create instead.
                        if (mode == "create") profiles.Require(context.User);
                        principalProfile = profiles.Create(form["username"].ToString(), form["name"].ToString(), form["password"].ToString(), form["confirmation"].ToString(), mode == "setup");
                    }
                    // The previous principal is signed out of LocalProfiles before the new one is
                    // signed in, so a switch between profiles does not leave both active.
                    profiles.SignOut(context.User);
                    var principal = profiles.SignIn(principalProfile);
                    // The cookie is a browser session cookie, but it also carries an absolute
                    // expiry 8 hours from now.
                    await context.SignInAsync("Cookies", principal, new() { IsPersistent = false, ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8) });
                    // The recovery code is generated from the principal and the submitted
                    // password, and it is shown once on a page instead of a redirect.
                    return mode is "setup" or "create" ? RecoveryEndpoints.Code(context, profiles.GenerateRecovery(principal, form["password"].ToString()), true) : Results.LocalRedirect("/");
                }
                catch (InvalidOperationException exception) { return Page(context, profiles, csrf, mode, exception.Message); }
            });
            // Logout is not rate limited; every other mode shares the "local-login" limiter.
            if (mode != "logout") builder.RequireRateLimiting("local-login");
            // Login and setup must work without a session, while create and logout need an
            // authorized user.
            if (mode is "login" or "setup") builder.AllowAnonymous(); else builder.RequireAuthorization();
        }
    }
    /// <summary>
    /// Builds the profile pages as one HTML string. Mode picks the title, copy, fields and form
    /// target: setup implies create-style fields, and any other mode posts to login.
    /// </summary>
    private static IResult Page(HttpContext context, LocalProfiles profiles, IAntiforgery csrf, string mode, string error = "")
    {
        context.Response.Headers.CacheControl = "no-store";
        // no-store keeps the page out of caches, and DENY stops it from being framed.
        context.Response.Headers["X-Frame-Options"] = "DENY";
        // The tokens are stored for this response and embedded below as the hidden form field that
        // ValidateRequestAsync checks.
        var tokens = csrf.GetAndStoreTokens(context);
        var setup = mode == "setup";
        var create = setup || mode == "create";
        var title = setup ? "Protect your Personal profile" : create ? "Create a separate profile" : "Welcome back";
        var action = setup ? "setup" : create ? "create" : "login";
        var copy = setup ? "Your existing budget, statements, and bank connections will remain in Personal. Choose its local username and password."
            : create ? "Use a separate profile for Business or another household. Its budgets, accounts, members, and bank connections start fresh." : "Sign in to your Personal or Business profile on this computer.";
        // Setup fixes the profile name to Personal through a hidden field, while create asks for
        // it.
        var nameField = setup ? "<input type='hidden' name='name' value='Personal'>" : create ? "<label>Profile name<input name='name' required maxlength='60' placeholder='Business'></label>" : "";
        var confirmField = create ? "<label>Confirm password<input name='confirmation' type='password' autocomplete='new-password' required minlength='12' maxlength='128'></label>" : "";
        // After a failed login post, the chosen profile stays selected. A GET has no form content,
        // so nothing is preselected.
        var selected = context.Request.HasFormContentType ? context.Request.Form["username"].ToString() : "";
        // Login shows a picker of existing profiles instead of a free text box, and changing the
        // selection clears any typed password.
        var usernameField = create ? "<label>Username<input name='username' required maxlength='40' autocomplete='username' autocapitalize='none' spellcheck='false' autofocus></label>"
            : "<label>Choose profile<select name='username' required autocomplete='username' autofocus onchange=\"this.form.elements.password.value='';\"><option value=''>Select a profile</option>" + string.Join("", profiles.Choices().Select(p => "<option value='" + Enc(p.Username) + "'" + (p.Username == selected ? " selected" : "") + ">" + Enc(p.Name) + " (" + Enc(p.Username) + ")</option>")) + "</select></label>";
        // The $$ raw string treats single braces in the CSS as literal text; only double-brace
        // holes are interpolated, and user text inside them passes through Enc.
        return Results.Content($$"""
<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>{{Enc(title)}} · Tallywoven</title>
<style>*{box-sizing:border-box}body{margin:0;background:#f5f7f2;color:#203f34;font:16px system-ui,sans-serif;min-height:100vh;display:grid;place-items:center;padding:24px}main{max-width:470px;width:100%;padding:36px;background:white;border:1px solid #dbe3d8;border-radius:20px;box-shadow:0 12px 45px #203f340a}h1{font-size:28px;letter-spacing:-.8px}p{line-height:1.6;color:#66786c}label{display:grid;gap:8px;font-size:14px;margin:18px 0}input,select,button{font:inherit;border-radius:8px;padding:12px}input,select{background:white;color:inherit;border:1px solid #ccd8cb;width:100%}input:focus,select:focus{outline:2px solid #4d8267}button{background:#244f3e;color:white;border:0;width:100%;cursor:pointer;margin-top:12px}a{color:#244f3e}.error{background:#fff0e9;padding:12px;border-radius:8px;color:#813c25}.fine{font-size:12px}.brand{font-weight:700;font-size:24px}.local{font-size:11px;text-transform:uppercase;letter-spacing:1px}</style></head>
<body><main><div class="brand">Tallywoven</div><p class="local">Local profiles</p><h1>{{Enc(title)}}</h1><p>{{Enc(copy)}}</p>
{{(error.Length > 0 ? "<p class='error' role='alert'>" + Enc(error) + "</p>" : "")}}
<form method="post" action="/auth/{{action}}"><input type="hidden" name="{{Enc(tokens.FormFieldName)}}" value="{{Enc(tokens.RequestToken!)}}">{{nameField}}
{{usernameField}}
<label>Password<input name="password" type="password" autocomplete="{{(create ? "new-password" : "current-password")}}" required {{(create ? "minlength='12'" : "")}} maxlength="128"></label>{{confirmField}}
<button type="submit">{{(setup ? "Set up Personal" : create ? "Create profile" : "Sign in")}}</button></form>
{{(create ? "<p class='fine'>Use at least 12 characters. Keep your password somewhere safe; there is no email password reset.</p>" : "")}}
{{(!create ? "<p><a href='/forgot-password'>Forgot password?</a></p>" : "")}}
{{(profiles.Valid(context.User) ? "<p><a href='/'>Return to current profile</a></p>" : "")}}
<p class="fine">Local login protects access through the app. It does not encrypt budget files on disk. No online account is created.</p></main></body></html>
""", "text/html");
    }
    /// <summary>
    /// HTML-encodes text for both element content and single- or double-quoted attribute values
    /// used above.
    /// </summary>
    internal static string Enc(string text) => System.Net.WebUtility.HtmlEncode(text);
}
