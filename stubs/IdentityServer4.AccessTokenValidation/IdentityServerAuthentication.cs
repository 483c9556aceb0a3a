// Stand-in for IdentityServer4.AccessTokenValidation (not served). Only the members the service
// calls; the work is handed on to Microsoft.AspNetCore.Authentication.JwtBearer.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityServer4.AccessTokenValidation
{
    public enum SupportedTokens
    {
        Both,
        Jwt,
        Reference
    }

    public class IdentityServerAuthenticationOptions
    {
        public string Authority { get; set; }
        public bool RequireHttpsMetadata { get; set; } = true;
        public SupportedTokens SupportedTokens { get; set; } = SupportedTokens.Both;
    }

    public static class IdentityServerAuthenticationExtensions
    {
        /// <summary>JWT bearer validation against the authority's discovery document and keys.</summary>
        public static AuthenticationBuilder AddIdentityServerAuthentication(this AuthenticationBuilder builder, Action<IdentityServerAuthenticationOptions> configureOptions)
        {
            var options = new IdentityServerAuthenticationOptions();
            configureOptions?.Invoke(options);
            // Unlike the real package, reference tokens throw here, and with Both only JWTs are
            // validated; nothing is sent to introspection.
            if (options.SupportedTokens == SupportedTokens.Reference)
            {
                throw new NotSupportedException("Reference tokens need introspection, which this stand-in does not offer.");
            }

            return builder.AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, jwt =>
            {
                jwt.Authority = options.Authority;
                jwt.RequireHttpsMetadata = options.RequireHttpsMetadata;
                jwt.MapInboundClaims = false;
                jwt.TokenValidationParameters.ValidateAudience = false;
                jwt.TokenValidationParameters.NameClaimType = "name";
                jwt.TokenValidationParameters.RoleClaimType = "role";
            });
        }

        /// <summary>Requires a "scope" claim with one of <paramref name="scopes"/>.</summary>
        public static AuthorizationPolicyBuilder RequireScope(this AuthorizationPolicyBuilder builder, params string[] scopes)
        {
            return builder.RequireClaim("scope", scopes);
        }
    }
}
