// Stand-in for the cloud servers of the service 003_DraraRaService: the identity server. Authorization code
// and refresh token grants, RS256 JWT access tokens whose key is published as JWKS, the discovery document,
// userinfo (under {origin}/ids/connect/userinfo, where the service looks for it) and logout.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CloudStandIn;

public static class Identity
{
    private static readonly JsonWebTokenHandler Handler = new();

    /// <summary>Maps the identity server under /ids, so IdentityServer:Authority is {base}/ids.</summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        var ids = app.MapGroup("/ids");

        ids.MapGet("/.well-known/openid-configuration", (StandInStore store) => Json(new JsonObject
        {
            ["issuer"] = store.Issuer,
            ["jwks_uri"] = store.Issuer + "/.well-known/openid-configuration/jwks",
            ["authorization_endpoint"] = store.Issuer + "/connect/authorize",
            ["token_endpoint"] = store.Issuer + "/connect/token",
            ["userinfo_endpoint"] = store.Issuer + "/connect/userinfo",
            ["end_session_endpoint"] = store.Issuer + "/logout",
            ["scopes_supported"] = new JsonArray("openid", "profile", "email", "roles", "offline_access", "DraraRaPublicApi"),
            ["response_types_supported"] = new JsonArray("code"),
            ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token"),
            ["subject_types_supported"] = new JsonArray("public"),
            ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
            ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post"),
        }));

        ids.MapGet("/.well-known/openid-configuration/jwks", (StandInStore store) =>
        {
            var p = store.SigningKey.ExportParameters(false);
            return Json(new JsonObject
            {
                ["keys"] = new JsonArray(new JsonObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["kid"] = store.KeyId, ["alg"] = "RS256",
                    ["n"] = Base64UrlEncoder.Encode(p.Modulus), ["e"] = Base64UrlEncoder.Encode(p.Exponent),
                }),
            });
        });

        ids.MapGet("/connect/authorize", (HttpRequest req, StandInStore store) =>
        {
            string? Q(string key) => req.Query.TryGetValue(key, out var v) ? v.ToString() : null;
            var clientId = Q("client_id");
            var redirectUri = Q("redirect_uri");
            if (string.IsNullOrEmpty(clientId) || FindClient(store, clientId) == null)
                return Results.BadRequest(new { error = "invalid_client" });
            if (string.IsNullOrEmpty(redirectUri) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
                return Results.BadRequest(new { error = "invalid_request", error_description = "redirect_uri" });
            var state = Q("state") ?? "";
            var sep = redirectUri.Contains('?') ? "&" : "?";
            if (Q("response_type") != "code")
                return Results.Redirect($"{redirectUri}{sep}error=unsupported_response_type&state={Uri.EscapeDataString(state)}");

            // The stand-in signs in the user named by login_hint (id, userName or email), else the first seed user.
            string? userId;
            lock (store.Gate)
            {
                var hint = Q("login_hint");
                userId = string.IsNullOrEmpty(hint)
                    ? store.Users.Keys.FirstOrDefault()
                    : store.Users.Values.FirstOrDefault(u => new[] { "id", "userName", "email" }.Any(k => string.Equals(StandInStore.Str(u, k), hint, StringComparison.OrdinalIgnoreCase))) is { } u ? StandInStore.Str(u, "id") : null;
                if (userId == null)
                    return Results.Redirect($"{redirectUri}{sep}error=access_denied&state={Uri.EscapeDataString(state)}");
                var code = NewSecret();
                store.Codes[code] = (clientId, userId, redirectUri, Q("scope") ?? "", DateTime.UtcNow.AddMinutes(5));
                return Results.Redirect($"{redirectUri}{sep}code={code}&state={Uri.EscapeDataString(state)}");
            }
        });

        ids.MapPost("/connect/token", async (HttpRequest req, StandInStore store) =>
        {
            if (!req.HasFormContentType)
                return Results.BadRequest(new { error = "invalid_request" });
            var form = await req.ReadFormAsync();
            string F(string key) => form[key].ToString();
            var clientId = F("client_id");
            var client = FindClient(store, clientId);
            if (client == null || StandInStore.Str(client, "clientSecret") != F("client_secret"))
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);

            lock (store.Gate)
            {
                switch (F("grant_type"))
                {
                    case "authorization_code":
                        if (!store.Codes.Remove(F("code"), out var code) || code.ClientId != clientId
                            || code.Expires < DateTime.UtcNow || code.RedirectUri != F("redirect_uri"))
                            return Results.BadRequest(new { error = "invalid_grant" });
                        var refreshToken = NewSecret();
                        store.RefreshTokens[refreshToken] = (clientId, code.UserId, code.Scope, false);
                        return TokenResponse(store, code.UserId, clientId, code.Scope, refreshToken);
                    case "refresh_token":
                        // no rotation: the same refresh token stays valid for every refresh
                        if (!store.RefreshTokens.TryGetValue(F("refresh_token"), out var rt) || rt.Revoked || rt.ClientId != clientId
                            || !store.Users.ContainsKey(rt.UserId))
                            return Results.BadRequest(new { error = "invalid_grant" });
                        return TokenResponse(store, rt.UserId, clientId, rt.Scope, F("refresh_token"));
                    default:
                        return Results.BadRequest(new { error = "unsupported_grant_type" });
                }
            }
        });

        ids.MapMethods("/connect/userinfo", new[] { "GET", "POST" }, (HttpRequest req, StandInStore store) =>
        {
            var userId = Authenticate(store, req.Headers.Authorization);
            if (userId == null)
                return Unauthorized();
            lock (store.Gate)
                return Json(new JsonObject { ["userinfo"] = store.Profile(userId) });
        });

        ids.MapGet("/logout", (HttpRequest req, StandInStore store) =>
        {
            lock (store.Gate)
                store.Logouts.Add(new JsonObject { ["at"] = DateTime.UtcNow.ToString("o"), ["query"] = req.QueryString.Value });
            var back = req.Query["post_logout_redirect_uri"].ToString();
            return string.IsNullOrEmpty(back)
                ? Results.Content("<!DOCTYPE html><html><body><p>You are signed out (cloud stand-in).</p></body></html>", "text/html")
                : Results.Redirect(back);
        });
    }

    private static JsonObject? FindClient(StandInStore store, string clientId)
    {
        lock (store.Gate)
            return store.Clients.FirstOrDefault(c => StandInStore.Str(c, "clientId") == clientId);
    }

    private static IResult TokenResponse(StandInStore store, string userId, string clientId, string scope, string refreshToken)
    {
        var jti = NewSecret();
        var now = DateTime.UtcNow;
        var user = store.Users[userId];
        var token = Handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = store.Issuer,
            Audience = "DraraRaPublicApi",
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddSeconds(store.AccessTokenLifetime),
            TokenType = "at+jwt",
            Subject = new ClaimsIdentity(new[]
            {
                new Claim("sub", userId), new Claim("client_id", clientId), new Claim("jti", jti),
                new Claim("name", StandInStore.Str(user, "userName") ?? userId), new Claim("email", StandInStore.Str(user, "email") ?? ""),
                new Claim("scope", scope),
            }),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(store.SigningKey) { KeyId = store.KeyId }, SecurityAlgorithms.RsaSha256),
        });
        store.IssuedAccessTokens.Add(jti);
        // No id_token is returned even when the scope holds openid, unlike an OpenID Connect
        // server, which must return one for that scope.
        return Json(new JsonObject
        {
            ["access_token"] = token,
            ["expires_in"] = store.AccessTokenLifetime,
            ["token_type"] = "Bearer",
            ["refresh_token"] = refreshToken,
            ["scope"] = scope,
        });
    }

    /// <summary>The user id of a valid, unrevoked access token of this stand-in in an "Authorization: Bearer" header; else null.</summary>
    public static string? Authenticate(StandInStore store, string? authorization)
    {
        // a retried request can carry two Authorization headers (ApiClient adds one per try): the last one counts
        var value = authorization?.Split(',').Select(v => v.Trim()).LastOrDefault(v => v.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase));
        if (value == null)
            return null;
        var result = Handler.ValidateTokenAsync(value["Bearer ".Length..].Trim(), new TokenValidationParameters
        {
            ValidIssuer = store.Issuer,
            ValidateAudience = false,
            IssuerSigningKey = new RsaSecurityKey(store.SigningKey) { KeyId = store.KeyId },
            ClockSkew = TimeSpan.Zero,
        }).GetAwaiter().GetResult();
        if (!result.IsValid)
            return null;
        var jti = result.Claims.TryGetValue("jti", out var j) ? j?.ToString() : null;
        var sub = result.Claims.TryGetValue("sub", out var s) ? s?.ToString() : null;
        lock (store.Gate)
            return jti != null && !store.RevokedAccessTokens.Contains(jti) && sub != null && store.Users.ContainsKey(sub) ? sub : null;
    }

    public static IResult Unauthorized() => Results.Json(new { error = "invalid_token" }, statusCode: 401);

    public static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);

    private static string NewSecret() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
}
