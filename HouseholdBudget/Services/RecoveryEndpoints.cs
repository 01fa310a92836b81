/*
 * Serves HTML pages and form posts for changing a password, generating a recovery code and
 * resetting a forgotten password with that code. Both GET routes and the error paths render
 * through Form, and every page goes through Shell for headers and layout. Each POST checks the
 * body size, validates the antiforgery token, reads the form, then dispatches on its route name.
 * Any InvalidOperationException from LocalProfiles is shown on the matching form instead of
 * failing the request. Reset is open to anonymous users; the other two need a signed-in user, and
 * all three share the local-login rate limit.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
namespace HouseholdBudget.Services;
public static class RecoveryEndpoints{
 /// <summary>
 /// Every value placed into the HTML passes through this encoder.
 /// </summary>
 static string E(string value)=>System.Net.WebUtility.HtmlEncode(value);
 public static void MapRecovery(this WebApplication app){
  app.MapGet("/profiles/security",(HttpContext c,LocalProfiles p,IAntiforgery csrf)=>Form(c,p,csrf,false)).RequireAuthorization();
  app.MapGet("/forgot-password",(HttpContext c,LocalProfiles p,IAntiforgery csrf)=>Form(c,p,csrf,true)).AllowAnonymous();
  // Each lambda captures its own mode, because a foreach variable is new on each pass. A missing
  // Content-Length compares as false, so only declared sizes over 16384 are refused. A password
  // change or a reset ends the cookie session, so the next page links to sign-in. A reset also
  // calls p.SignOut for that profile before the replacement code is shown. Errors from reset show
  // the reset form, and errors from the other two show the security page.
  foreach(var mode in new[]{"reset","password","recovery"}){var builder=app.MapPost("/auth/"+mode,async(HttpContext c,LocalProfiles p,IAntiforgery csrf)=>{if(c.Request.ContentLength>16384)return Results.BadRequest("Form is too large.");try{await csrf.ValidateRequestAsync(c);}catch(AntiforgeryValidationException){return Results.BadRequest("This form expired. Reload the page and try again.");}var f=await c.Request.ReadFormAsync();try{if(mode=="recovery")return Code(c,p.GenerateRecovery(c.User,f["current"].ToString()),true);if(mode=="password"){p.ChangePassword(c.User,f["current"].ToString(),f["password"].ToString(),f["confirmation"].ToString());await c.SignOutAsync();return Shell(c,"Password changed","<p>Your budget data is unchanged. Your existing recovery code still works. Sign in with your new password.</p><a href='/login'>Sign in</a>");}var code=p.ResetPassword(f["username"].ToString(),f["recovery"].ToString(),f["password"].ToString(),f["confirmation"].ToString());p.SignOut(c.User);await c.SignOutAsync();return Code(c,code,false);}catch(InvalidOperationException x){return Form(c,p,csrf,mode=="reset",x.Message);}}).RequireRateLimiting("local-login");if(mode=="reset")builder.AllowAnonymous();else builder.RequireAuthorization();}
 }
 /// <summary>
 /// A signed-in user continues to the budget; after a reset the session is gone, so the link goes
 /// to sign-in.
 /// </summary>
 public static IResult Code(HttpContext c,string code,bool signedIn)=>Shell(c,"Save your recovery code","<p>Store this code in your password manager or another safe place. It is shown only once. Any previous recovery code has been replaced.</p><pre style='white-space:pre-wrap;overflow-wrap:anywhere;user-select:all;padding:18px;background:#f5f7f2;border-radius:8px'>"+E(code)+"</pre><p>This code can reset this profile’s password without losing budget data. Anyone with it can access the profile.</p><a href='"+(signedIn?"/":"/login")+"'>I saved my code — continue</a>");
 static IResult Form(HttpContext c,LocalProfiles p,IAntiforgery csrf,bool reset,string error="")
 {
  // Stores the cookie half of the token pair; every form on the page embeds the same request
  // token.
  var tokens=csrf.GetAndStoreTokens(c);
  string csrfField="<input type='hidden' name='"+E(tokens.FormFieldName!)+"' value='"+E(tokens.RequestToken!)+"'>";
  // The length limits are enforced only by the browser; the handler passes whatever is posted to
  // LocalProfiles.
  string pw="<label>New password<input name='password' type='password' autocomplete='new-password' minlength='12' maxlength='128' required></label><label>Confirm new password<input name='confirmation' type='password' autocomplete='new-password' minlength='12' maxlength='128' required></label>";
  string currentField="<label>Current password<input name='current' type='password' autocomplete='current-password' maxlength='128' required></label>";
  // The error text is encoded before it is wrapped in an alert paragraph.
  if(error.Length>0)error="<p role='alert'>"+E(error)+"</p>";
  // The profile list shows each display name and username, and the username is the submitted
  // value.
  if(reset)return Shell(c,"Reset your password",error+"<p>Choose your profile and enter its saved recovery code. A successful reset signs out that profile everywhere and gives you a replacement code.</p><form method='post' action='/auth/reset'>"+csrfField+"<label>Profile<select name='username' required><option value=''>Select a profile</option>"+string.Join("",p.Choices().Select(x=>"<option value='"+E(x.Username)+"'>"+E(x.Name)+" ("+E(x.Username)+")</option>"))+"</select></label><label>Recovery code<input name='recovery' autocomplete='off' maxlength='128' required></label>"+pw+"<button>Reset password</button></form><p>If you have no recovery code, sign in normally to generate one. There is no email reset.</p><a href='/login'>Back to sign in</a>");
  // Only the signed-in view reaches this point, so it has a user to show.
  var current=p.Require(c.User);
  // The wording depends on whether a recovery hash is stored; both forms ask again for the current
  // password.
  error=error+"<p>"+E(current.Name)+" · "+E(current.Username)+"</p><h2>Change password</h2><form method='post' action='/auth/password'>"+csrfField+currentField+pw+"<button>Change password and sign out</button></form><hr><h2>Recovery code</h2><p>"+(current.RecoveryHash.Length>0?"A recovery code is already set. Generating another immediately replaces it.":"No recovery code is set. Generate one now so you can recover this profile if you forget its password.")+"</p><form method='post' action='/auth/recovery'>"+csrfField+currentField+"<button>Generate recovery code</button></form><p><a href='/'>Back to budget</a></p>";
  return Shell(c,"Password & recovery",error);
 }
 /// <summary>
 /// Prevents caching of pages that carry codes and tokens, blocks framing and sends no referrer.
 /// The body is inserted unencoded, so callers must encode anything inside it.
 /// </summary>
 static IResult Shell(HttpContext c,string title,string body){c.Response.Headers.CacheControl="no-store";c.Response.Headers["X-Frame-Options"]="DENY";c.Response.Headers["Referrer-Policy"]="no-referrer";return Results.Content("<!doctype html><html lang='en'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>"+E(title)+" · Tallywoven</title><style>*{box-sizing:border-box}body{background:#f5f7f2;color:#203f34;font:16px system-ui;margin:0;padding:24px}main{max-width:500px;margin:24px auto;background:white;border:1px solid #dbe3d8;border-radius:20px;padding:32px}p{line-height:1.6}label{display:grid;gap:8px;margin:18px 0}input,select,button{font:inherit;padding:12px;border-radius:8px;width:100%;border:1px solid #ccd8cb}button{background:#244f3e;color:white;cursor:pointer}a{color:#244f3e}h2{font-size:20px}hr{border:0;border-top:1px solid #dbe3d8;margin:28px 0}[role=alert]{background:#fff0e9;padding:12px}</style></head><body><main><strong>Tallywoven</strong><h1>"+E(title)+"</h1>"+body+"</main></body></html>","text/html");}
}
