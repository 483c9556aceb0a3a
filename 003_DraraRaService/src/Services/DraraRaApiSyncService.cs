/*
 * Wraps the calls made to a remote REST API for one server and one company domain, which are fixed
 * at construction and placed as api/{companyDomain}/ at the start of every route. Each method
 * builds a new client, adds a Bearer authorization header from the given access token, sends one
 * request and usually passes the raw RestResponse back through an out parameter. The boolean
 * result only reports whether the server answered 401 Unauthorized, so any other failure still
 * returns true, and the caller must check the response status and content itself.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using DraraRa.Service.Helpers;
using RestSharp;

namespace DraraRa.Service.Services;

public class DraraRaApiSyncService {
    /// <summary>
    /// Base server name passed to every new DraraRaRestClient; the relative routes below are
    /// resolved against it.
    /// </summary>
    private string apiServerName;
    private string companyDomain;

    public DraraRaApiSyncService(string apiServerName, string companyDomain) {
        this.apiServerName = apiServerName;
        this.companyDomain = companyDomain;
    }

    /// <summary>
    /// Pages through changes with a POST. The date and folder filters are added to the query string
    /// only when given. For example, page 2 with the default pageSize 10, no since and no folderId
    /// requests api/{companyDomain}/Sync/SyncAll?pageSize=10&amp;pageNumber=2. A since value is
    /// written in the round-trip "o" format with the invariant culture, so the timestamp text does
    /// not depend on the machine's culture.
    /// </summary>
    public bool TryGetLatestChanges(string accessToken, out RestResponse response, int page = 0, DateTime? since = null, string folderId = null, int pageSize = 10)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest($"api/{companyDomain}/Sync/SyncAll?pageSize={pageSize}&pageNumber={page}{(!since.HasValue ? string.Empty : "&date=" + since.Value.ToString("o", CultureInfo.InvariantCulture))}{(string.IsNullOrEmpty(folderId) ? "" : "&folderId=" + folderId)}",Method.Post);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        // Sends an empty JSON object as the POST body; the filters travel only in the query
        // string.
        request.AddBody(new { });
        response = client.ExecuteSync(request);
        // Returns false only for a 401, which tells the caller the token was rejected. Timeouts,
        // 404s and 500s still return true.
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    public bool GetOneMaterial(string accessToken, out RestResponse response, string headerId)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("api/" + companyDomain + "/Sync/Material/" + headerId, Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        response = client.ExecuteSync(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// masterFolder becomes a path segment, so with the default this requests
    /// api/{companyDomain}/Style/Header/{headerId}.
    /// </summary>
    public bool GetOneHeader(string accessToken, out RestResponse response, string headerId, string masterFolder = "Style") {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest($"api/{companyDomain}/{masterFolder}/Header/{headerId}", Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        response = client.ExecuteSync(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// since uses the same invariant "o" format as the SyncAll date filter.
    /// </summary>
    public bool GetChangeList(string accessToken, out RestResponse response,DateTime since)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("api/" + companyDomain + "/Sync/GetChanges?date=" + since.ToString("o", CultureInfo.InvariantCulture), Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        response = client.ExecuteSync(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    public bool GetStyleBomMaterials(string accessToken, out RestResponse response,string styleId)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("api/" + companyDomain + "/Sync/GetStyleBom/" + styleId, Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        response = client.ExecuteSync(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// The header and version ids go into the query string, not the path.
    /// </summary>
    public bool GetStyle3DDevelopmentMaterials(string accessToken, out RestResponse response, string styleId, string versionId)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest($"api/{companyDomain}/Sync/Get3DDevelopmentMaterials?headerId={styleId}&versionId={versionId}", Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        response = client.ExecuteSync(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    public bool GetStyle3DDevelopmentColors(string accessToken, out RestResponse response, string styleId, string versionId)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest($"api/{companyDomain}/Sync/Get3DDevelopmentColors?headerId={styleId}&versionId={versionId}", Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.RequestFormat = DataFormat.Json;
        response = client.ExecuteSync(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// Uploads the file at filePath as a multipart form field named "fileData" to the style
    /// header's image route, with notify=true in the query; the route always uses the Style
    /// segment.
    /// </summary>
    public bool UploadStyleImage(string accessToken, string filePath,out RestResponse response, string masterFolder, string headerId) {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest($"/api/{companyDomain}/Style/Header/{headerId}/Image/Upload?notify=true", Method.Post);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.AddHeader("Content-Type", "multipart/form-data");
        request.AddFile("fileData", filePath);
        response = client.Execute(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    public bool GetLastCurrentUserEnvironment(string accessToken, out RestResponse response)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("/api/" + companyDomain + "/Sync/GetLastUserLocation", Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        response = client.Execute(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    public bool Get3DRenderLights(string accessToken, out RestResponse response)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("/api/" + companyDomain + "/Sync/GetCompany3DLights", Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        response = client.Execute(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// Sends the lights object, whatever its type, as the JSON body; the reply body is not
    /// returned, so only the 401 check reaches the caller.
    /// </summary>
    public bool Sync3DRenderLights<T>(string accessToken, T lights) where T : class
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("/api/" + companyDomain + "/Sync/SyncRender3DLights", Method.Post);
        request.RequestFormat = DataFormat.Json;
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.AddJsonBody(lights);
        var response = client.Execute<object>(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    public bool Get3DRenderCameraViews(string accessToken, out RestResponse response)
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("/api/" + companyDomain + "/Sync/GetCompany3DCameraViews", Method.Get);
        request.AddHeader("Authorization", "Bearer " + accessToken);
        response = client.Execute(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// Same pattern as Sync3DRenderLights, for camera views: the given object is serialized as the
    /// JSON body and only the 401 outcome is reported.
    /// </summary>
    public bool Sync3DRenderCameraViews<T>(string accessToken, T cameraViews) where T : class
    {
        var client = new DraraRaRestClient(apiServerName);
        var request = new RestRequest("/api/" + companyDomain + "/Sync/SyncRender3DCameraViews", Method.Post);
        request.RequestFormat = DataFormat.Json;
        request.AddHeader("Authorization", "Bearer " + accessToken);
        request.AddJsonBody(cameraViews);
        var response = client.Execute<object>(request);
        return response.StatusCode != HttpStatusCode.Unauthorized;
    }
}
