/*
 * Wraps the API server's sync and style endpoints for one company domain. Each call builds a new
 * RestClient, adds the bearer token, executes synchronously and hands back the raw response
 * through an out parameter. A call returns false only for a 401 Unauthorized status. Any other
 * outcome, including other error statuses, returns true, so callers must check the response
 * themselves.
 */
using DraraRa.Service.Exceptions;
using DraraRa.Service.Model.Settings;
using RestSharp;
using System;
using System.Globalization;
using System.Net;

namespace DraraRa.Service.Helpers
{
    public class SyncRequest
    {
        /// <summary>
        /// Both values are fixed at construction; companyDomain becomes the second path segment of
        /// every request.
        /// </summary>
        string apiServerName;
        string companyDomain;

        public SyncRequest(string apiServerName, string companyDomain)
        {
            this.apiServerName = apiServerName;
            this.companyDomain = companyDomain;
        }

        /// <summary>
        /// With domain "acme", page 0, default pageSize 10, and no since or folderId, the path is
        /// "api/acme/Sync/SyncAll?pageSize=10&amp;pageNumber=0"; since is appended in the invariant
        /// round-trip "o" format.
        /// </summary>
        public bool TryGetLatestChanges(string accessToken, out IRestResponse response, int page = 0, DateTime? since = null, string folderId = null, int pageSize = 10)
        {
            RestClient client = new RestClient(apiServerName);
            var Request = new RestRequest(string.Format("api/{0}/Sync/SyncAll?pageSize={1}&pageNumber={2}{3}{4}", companyDomain, pageSize, page, since == null ? String.Empty : "&date=" + since.Value.ToString("o", CultureInfo.InvariantCulture), string.IsNullOrEmpty(folderId) ? "" : "&folderId=" + folderId), Method.POST);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.RequestFormat = DataFormat.Json;
            // The POST carries an empty JSON object as its body; all the filters travel in the
            // query string.
            Request.AddBody(new { });

            response = client.Execute(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }

        /// <summary>
        /// Fetches one material by header id from the Sync area.
        /// </summary>
        public bool GetOneMaterial(string accessToken, out IRestResponse response, string headerId)
        {
            RestClient client = new RestClient(apiServerName);
            var Request = new RestRequest("api/" + companyDomain + "/Sync/Material/" + headerId, Method.GET);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.RequestFormat = DataFormat.Json;
            response = client.Execute(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }

        public bool GetOneStyle(string accessToken, out IRestResponse response, string headerId)
        {
            RestClient client = new RestClient(apiServerName);
            // Unlike the other reads, this path lives under Style/Header rather than Sync.
            var Request = new RestRequest("api/" + companyDomain + "/Style/Header/" + headerId, Method.GET);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.RequestFormat = DataFormat.Json;
            response = client.Execute(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }

        public bool GetChangeList(string accessToken, out IRestResponse response, DateTime since)
        {
            RestClient client = new RestClient(apiServerName);
            // since is required here and sent in the same round-trip "o" format as SyncAll.
            var Request = new RestRequest("api/" + companyDomain + "/Sync/GetChanges?date=" + since.ToString("o", CultureInfo.InvariantCulture), Method.GET);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.RequestFormat = DataFormat.Json;
            response = client.Execute(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }

        public bool GetStyleBomMaterials(string accessToken, out IRestResponse response, string styleId)
        {
            RestClient client = new RestClient(apiServerName);
            var Request = new RestRequest("api/" + companyDomain + "/Sync/GetStyleBom/" + styleId, Method.GET);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.RequestFormat = DataFormat.Json;
            response = client.Execute(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }

        public bool GetSyncServerList(string accessToken, out IRestResponse response)
        {
            RestClient client = new RestClient(apiServerName);
            var Request = new RestRequest("/api/" + companyDomain + "/Sync/GetSyncServers", Method.GET);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.AddHeader("Content-Type", "multipart/form-data");
            // The generic Execute also deserializes the body, but callers get back only the
            // IRestResponse.
            response = client.Execute<object>(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }

        public bool ReUploadMetadata(string accessToken, string filePath, out IRestResponse response, string masterFolder, string headerId)
        {
            RestClient client = new RestClient(apiServerName);
            // Uploads the file at filePath as form field "fileData" to the style header's image
            // endpoint, with notify=true in the query.
            var Request = new RestRequest("/api/" + companyDomain + "/Style/Header/" + headerId + "/Image/Upload?notify=true", Method.POST);
            Request.AddHeader("Authorization", "Bearer " + accessToken);
            Request.AddHeader("Content-Type", "multipart/form-data");
            Request.AddFile("fileData", filePath);
            response = client.Execute<object>(Request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            return true;
        }
    }
}
