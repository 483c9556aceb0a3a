/*
 * Extends RestSharp's client with Newtonsoft JSON and with retries for 429 Too Many Requests
 * responses. ExecuteSync blocks the thread while it waits and ExecuteAsync awaits. Both read the
 * public RequestRetryCount and BackoffRate fields, which can be changed on each instance before
 * requests are sent.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace DraraRa.Service.Helpers;

public class DraraRaRestClient : RestClient
{
    private ILogger logger;
    public int RequestRetryCount = 5;
    public int BackoffRate = 1100;

    public DraraRaRestClient(string baseUrl) : this(baseUrl, null)
    {
    }

    public DraraRaRestClient(string baseUrl, ILogger logger) 
        : base(new RestClientOptions(baseUrl), configureSerialization: s => s.UseNewtonsoftJson(), useClientFactory: false)
    {
        this.logger = logger;
    }

    public RestResponse ExecuteSync(RestRequest request)
    {
        var response = this.Execute(request);
        
        var count = 0;
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // The loop allows RequestRetryCount + 1 retries and waits count squared times
            // BackoffRate milliseconds before each one. With the defaults that is 1100, 4400 and
            // 9900 ms, up to 39600 ms before the sixth. If the last try still gets 429, that
            // response is returned.
            while (count <= RequestRetryCount && response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                count++;
                logger?.LogWarning($"Throttling Request {request.Resource}. Count: {count}");
                Thread.Sleep(((count * count) * BackoffRate));
                response = this.Execute(request);
            }
        }

        return response;
    }

    /// <summary>
    /// Hides the base ExecuteAsync, so callers only get retries when the variable's type is
    /// DraraRaRestClient.
    /// </summary>
    new public async Task<RestResponse> ExecuteAsync(RestRequest request, CancellationToken token = default)
    {
        var count = 0;
        var response = await base.ExecuteAsync(request, token).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            while (count <= RequestRetryCount && response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                count++;
                logger?.LogWarning($"Throttling Request {request.Resource}. Count: {count}");
                // Cancelling the token ends the wait by throwing, instead of returning the 429
                // response.
                await Task.Delay(((count * count) * BackoffRate), cancellationToken: token).ConfigureAwait(false);
                response = await base.ExecuteAsync(request, token).ConfigureAwait(false);
            }
        }

        return response;
    }
}
