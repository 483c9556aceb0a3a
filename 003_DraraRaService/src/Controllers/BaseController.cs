/*
 * Before every action of a BaseController subclass, a filter sets CurrentUser from the request's
 * subject claim and points the injected Settings at that user. If that user has no stored refresh
 * token, it cuts the action short with a 403 whose result field is the authorize URL to open.
 * AuthController.Callback completes that login.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace DraraRa.Service.Controllers
{
    /// <summary>
    /// This filter is resolved from dependency injection through ServiceFilter, which supplies both
    /// of its constructor arguments.
    /// </summary>
    public class HasRefreshAttibute : ActionFilterAttribute
    {
        private readonly IConfiguration configuration;
        private readonly Services.Settings settings;

        public HasRefreshAttibute(IConfiguration configuration, Services.Settings settings)
        {
            this.configuration = configuration;
            this.settings = settings;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            (context.Controller as BaseController).CurrentUser = new User
            {
                Id = (context.Controller as BaseController).User.FindFirst(obj => new List<string>
                        {
                            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                            "sub"
                        }.Contains(obj.Type)).Value,
                Settings = settings
            };
            // The user must be set on settings before Get, so that the token is read for this
            // user.
            settings.user = (context.Controller as BaseController).CurrentUser;
            var refreshToken = settings.Get("refresh_token");

            if (string.IsNullOrEmpty(refreshToken))
            {
                var identity = configuration.GetSection("IdentityServer");
                var redirect = configuration.GetValue<string>("SelfAddress") + "/Auth/Callback";
                // The offline_access scope asks the authority for a refresh token, which Callback
                // then stores.
                var authorityUrl = $"{identity.GetValue<string>("Authority")}/connect/authorize?client_id={identity.GetValue<string>("ClientId")}&redirect_uri={redirect}&response_type=code&scope=openid+profile+email+roles+offline_access+DraraRaPublicApi&state={Auth.LoginState(configuration)}";
                // Setting Result stops the action from running, and this object is sent in its
                // place.
                context.Result = (context.Controller as BaseController).StatusCode(403, new
                {
                    result = authorityUrl
                });
            }
        }
    }

    [ServiceFilter(typeof(HasRefreshAttibute))]
    public class BaseController : Controller
    {
        public User CurrentUser { get; set; }
    }
}
