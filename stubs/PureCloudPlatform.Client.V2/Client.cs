// Replacement for the cloud platform's client SDK (outside code, not served), written from
// selrebexlib's calls: JSON over HTTP to the configured base URL with the bearer token, and a
// notification channel over a websocket. The paths are this replacement's own:
//   POST oauth/token, GET api/v2/users/me, GET api/v2/users/{id}/presences/{source},
//   POST api/v2/notifications/channels, POST|DELETE api/v2/notifications/channels/{id}/subscriptions
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace PureCloudPlatform.Client.V2.Client
{
    public class ApiException : Exception
    {
        public ApiException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class RestClient
    {
        public RestClient()
        {
            // The default base URL is an .invalid host that never resolves, so callers must set
            // it; the SDK defaults to a working platform region.
            BaseUrl = new Uri("https://api.example.invalid/");
            Timeout = 100000;
        }

        public Uri BaseUrl { get; set; }
        // Milliseconds.
        public int Timeout { get; set; }
        public IWebProxy Proxy { get; set; }
    }

    public class ApiClient
    {
        public ApiClient(Configuration configuration)
        {
            Configuration = configuration;
            RestClient = new RestClient();
        }

        public Configuration Configuration { get; private set; }
        public RestClient RestClient { get; private set; }

        // Sends a request to a path under the base URL and gives the answer's body; an answer
        // that is not a success throws ApiException.
        internal string CallApi(string method, string path, string body, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(RestClient.BaseUrl, path));
            request.Method = method;
            request.Timeout = RestClient.Timeout;
            request.ReadWriteTimeout = RestClient.Timeout;
            request.Accept = "application/json";
            if (RestClient.Proxy != null)
            {
                request.Proxy = RestClient.Proxy;
            }
            if (!string.IsNullOrEmpty(Configuration.AccessToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Configuration.AccessToken;
            }
            if (body == null && method != "GET")
            {
                request.ContentLength = 0;
            }
            else if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw new ApiException(0, e.Message);
                }
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    throw new ApiException((int)response.StatusCode, reader.ReadToEnd());
                }
            }
        }

        internal T CallApi<T>(string method, string path, object body = null)
        {
            string json = CallApi(method, path, body == null ? null : JsonConvert.SerializeObject(body), "application/json");
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public class Configuration
    {
        public static Configuration Default = new Configuration();

        public Configuration()
        {
            ApiClient = new ApiClient(this);
        }

        public string AccessToken { get; set; }
        public ApiClient ApiClient { get; set; }
    }
}

namespace PureCloudPlatform.Client.V2.Extensions
{
    using PureCloudPlatform.Client.V2.Client;

    public class AuthTokenInfo
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }

    public static class AuthExtensions
    {
        // Trades an authorization code (or, with isRefresh, a refresh token) for an access token.
        public static AuthTokenInfo PostToken(this ApiClient apiClient, string clientId, string clientSecret, string redirectUri, string code, bool isRefresh)
        {
            string form = (isRefresh ? "grant_type=refresh_token&refresh_token=" : "grant_type=authorization_code&code=") + Uri.EscapeDataString(code ?? "")
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri ?? "")
                + "&client_id=" + Uri.EscapeDataString(clientId ?? "")
                + "&client_secret=" + Uri.EscapeDataString(clientSecret ?? "");
            return JsonConvert.DeserializeObject<AuthTokenInfo>(apiClient.CallApi("POST", "oauth/token", form, "application/x-www-form-urlencoded"));
        }
    }
}

namespace PureCloudPlatform.Client.V2.Api
{
    using System.Collections.Generic;
    using PureCloudPlatform.Client.V2.Client;
    using PureCloudPlatform.Client.V2.Model;

    public class UsersApi
    {
        private readonly Configuration configuration = Configuration.Default;

        /// <summary>
        /// expand and integrationPresenceSource are ignored in this stub, unlike the SDK, which
        /// sends them as query parameters.
        /// </summary>
        public UserMe GetUsersMe(List<string> expand = null, string integrationPresenceSource = null)
        {
            return configuration.ApiClient.CallApi<UserMe>("GET", "api/v2/users/me");
        }
    }

    public class PresenceApi
    {
        private readonly Configuration configuration = Configuration.Default;

        public UserPresence GetUserPresence(string userId, string sourceId)
        {
            return configuration.ApiClient.CallApi<UserPresence>("GET", "api/v2/users/" + Uri.EscapeDataString(userId) + "/presences/" + Uri.EscapeDataString(sourceId));
        }
    }
}
