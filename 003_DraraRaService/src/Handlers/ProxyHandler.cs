using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DraraRa.Service.Handlers
{
    /// <summary>
    /// Passes /papi/{path} on to {papiBase}api/{companyDomain}/{path} with the user's token, and the
    /// answer back.
    /// </summary>
    public static class ProxyHandler
    {
        private const string Prefix = "/papi/";

        // Connection-level headers are not passed on.
        private static readonly string[] SkippedHeaders =
        {
            "Host", "Authorization", "Connection", "Keep-Alive", "Transfer-Encoding", "Upgrade",
            "Proxy-Connection", "Proxy-Authorization", "TE", "Trailer"
        };

        public static HttpRequestMessage CreateProxyHttpRequest(HttpContext context, Uri papiBase, string accessToken, string companyDomain)
        {
            var request = context.Request;
            // Precondition: the path starts with /papi/, so /papi/products/5 yields products/5.
            var path = request.Path.Value.Substring(Prefix.Length);
            var target = new Uri(papiBase, $"api/{companyDomain}/{path}{request.QueryString}");
            var message = new HttpRequestMessage(new HttpMethod(request.Method), target);

            // Only requests with a body or chunked encoding get Content. Without it the content
            // headers at the retry below are dropped.
            if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding"))
            {
                // The body is buffered so that the request can be sent again after a token refresh.
                request.EnableBuffering();
                // Rewound before the copy and again after it, so later readers of the request see
                // the whole body.
                request.Body.Position = 0;
                var body = new MemoryStream();
                request.Body.CopyToAsync(body).GetAwaiter().GetResult();
                request.Body.Position = 0;
                body.Position = 0;
                message.Content = new StreamContent(body);
            }

            // The incoming Authorization is skipped and replaced by accessToken below.
            foreach (var header in request.Headers.Where(h => !SkippedHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
            {
                // Headers the request collection rejects, such as Content-Type, belong on the
                // content.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }

            // An empty token sends no Authorization header at all.
            if (!string.IsNullOrEmpty(accessToken))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
            return message;
        }

        public static async Task CopyProxyHttpResponse(HttpContext context, HttpResponseMessage responseMessage)
        {
            using (responseMessage)
            {
                var response = context.Response;
                response.StatusCode = (int)responseMessage.StatusCode;
                // Content headers are included so Content-Type and Content-Length reach the
                // client; Transfer-Encoding is skipped.
                foreach (var header in responseMessage.Headers.Concat(responseMessage.Content.Headers))
                {
                    if (!SkippedHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        response.Headers[header.Key] = header.Value.ToArray();
                    }
                }

                // RequestAborted stops the copy when the client disconnects.
                await using var body = await responseMessage.Content.ReadAsStreamAsync(context.RequestAborted);
                await body.CopyToAsync(response.Body, context.RequestAborted);
            }
        }
    }
}
