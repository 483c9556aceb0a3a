/*
 * Holds an access token and the refresh token used to renew it.
 */
namespace DraraRa.Service.Helpers
{
    public class Token
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
