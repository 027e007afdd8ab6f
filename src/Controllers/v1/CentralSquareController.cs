/*
 * Exposes an authorized GET endpoint that fetches one call-for-service record from a remote CAD
 * API and returns it joined with the vehicle and name records it links to. The action reads
 * partner settings and the caller's "sub" claim. GetCfsFromRecordNumber then gets a bearer token,
 * fetches the core record, collects per-version URIs from its Vehicle and Name arrays, and fetches
 * each of those. Tokens live in the shared memory cache under one key per customer-name and
 * environment claim pair for 24 hours. A 401 from the login or the core request triggers one full
 * retry that forces a fresh login.
 */
using PartnerCadApi.Models.Shared;
using PartnerCadApi.Models.Settings;
using PartnerCadApi.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Net;
using System.Security.Claims;

namespace PartnerCadApi.Controllers.v1
{
    [Route("api/v1/[controller]")]
    [ApiController]
    public class CentralSquareController : ControllerBase
    {
        public const string CENTRAL_SQUARE_SETTING_NAME = "CentralSquare";
        public const string CENTRAL_SQUARE_ENDPOINT_URI_SETTING_KEY = "EndpointUri";
        public const string CENTRAL_SQUARE_USERNAME_SETTING_KEY = "Username";
        public const string CENTRAL_SQUARE_PASSWORD_SETTING_KEY = "Password";

        private const int TOKEN_CACHE_DURATION_HOURS = 24;
        /// <summary>
        /// The key is filled as customer, environment, then the BearerToken suffix. For example,
        /// claims "c1" and "e1" give "CentralSquare_c1_e1_BearerToken". Every caller with the same
        /// two claims shares that cached token.
        /// </summary>
        private const string CACHE_KEY_FORMAT = "CentralSquare_{0}_{1}_{2}";
        private const string CACHE_KEY_BEARER_TOKEN = "BearerToken";

        /// <summary>
        /// This value serves twice: as the version segment of the core path, and as the property
        /// name that selects each related record's URI inside VehicleUniqueIdentifier and
        /// NameUniqueIdentifier.
        /// </summary>
        private const string PINNED_API_VERSION = "v1";
        private const string GET_TOKEN_ENDPOINT = "api/token";
        /// <summary>
        /// The placeholders are the version and the escaped CFS number, so "123" becomes
        /// "api/cad/v1/cfs_core/123".
        /// </summary>
        private const string GET_CFS_CORE_ENDPOINT = "api/cad/{0}/cfs_core/{1}";

        private readonly ILogger<CentralSquareController> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IMemoryCache _memoryCache;
        private readonly PartnerCadSettings _appSettings;

        public CentralSquareController(IOptions<PartnerCadSettings> appSettings, ILogger<CentralSquareController> logger, IHttpClientFactory httpClientFactory, IMemoryCache memoryCache)
        {
            _appSettings = appSettings.Value;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _memoryCache = memoryCache;
        }

        [HttpGet("cfs/{cfsNumber}")]
        [Authorize]
        public async Task<IActionResult> GetCfs([FromRoute] string cfsNumber)
        {
            if (string.IsNullOrEmpty(cfsNumber))
            {
                return BadRequest("CFS number is required.");
            }

            // Uri.EscapeDataString leaves dots unescaped, so "." or ".." would stay dot segments.
            // Combining them with the base URI would resolve them and change which path is
            // requested.
            if (cfsNumber == "." || cfsNumber == "..")
            {
                return BadRequest("CFS number is invalid.");
            }

            Dictionary<string, string> settings;
            string fromName;

            try
            {
                // Validate claims and settings
                settings = Settings.GetPartnerSettings(_appSettings, User, CENTRAL_SQUARE_SETTING_NAME);
                // The sub value is sent as the From header on every downstream request. A missing
                // claim or bad settings lands in the catch below as a 400 that includes the
                // exception message.
                fromName = User.FindFirstValue("sub") ?? throw new KeyNotFoundException("Missing claim: sub");
            }
            catch (Exception ex)
            {
                return BadRequest($"Unable to retrieve settings for CentralSquare API due to the following: {ex.Message}");
            }

            try
            {
                var cfsObject = await GetCfsFromRecordNumber(cfsNumber, settings, fromName);

                return Ok(cfsObject.ToString());
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Token may have expired mid-process; refresh and retry
                try
                {
                    // Passing true skips the cache read and logs in again, then repeats the whole
                    // fetch including the core record. There is only this one retry.
                    var cfsObject = await GetCfsFromRecordNumber(cfsNumber, settings, fromName, true);

                    return Ok(cfsObject.ToString());
                }
                catch (HttpRequestException retryEx)
                {
                    if (retryEx.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.LogError(retryEx, "Failed to refresh token. Giving up.");
                        return StatusCode(StatusCodes.Status500InternalServerError, "Unable to authenticate with Central Square API. Try again later, or contact support if the error does not go away.");
                    }
                    else
                    {
                        _logger.LogWarning(retryEx, "HTTP request error during CentralSquare API call retry after token refresh.");
                        // A non-401 retry failure passes the downstream status through. If the
                        // exception carries no status, as with a connection failure, the result is
                        // 500.
                        return StatusCode((int)(retryEx.StatusCode ?? HttpStatusCode.InternalServerError), retryEx.Message);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "HTTP request error during CentralSquare API call.");
                return StatusCode((int)(ex.StatusCode ?? HttpStatusCode.InternalServerError), ex.Message);
            }
            catch (Exception ex)
            {
                // This catches, among others, KeyNotFoundException from missing customer claims,
                // setting keys or access_token, ArgumentException for empty credentials, and JSON
                // parse errors. All of them become a generic 500.
                _logger.LogError(ex, "Unexpected error during CentralSquare API call.");
                return StatusCode(StatusCodes.Status500InternalServerError, "An unexpected error occurred.");
            }
        }
        private async Task<JObject> GetCfsFromRecordNumber(string cfsNumber, Dictionary<string, string> settings, string fromName, bool tokenExpired = false)
        {
            var bearerToken = await ObtainBearerToken(settings, tokenExpired);

            var cfs = await SendAuthorizedGetRequestAsync(bearerToken, fromName, settings[CENTRAL_SQUARE_ENDPOINT_URI_SETTING_KEY],
                                                            string.Format(GET_CFS_CORE_ENDPOINT, PINNED_API_VERSION, Uri.EscapeDataString(cfsNumber)));

            // Address is copied unchanged from the core record. Only Vehicle and Name are replaced
            // by the fetched records.
            var addressJson = cfs["Address"];

            var vehicleUris = new List<string>();
            var vehicleToken = cfs["Vehicle"];
            // A missing or JSON-null Vehicle leaves the list empty. Entries without
            // VehicleUniqueIdentifier or without the pinned version key are skipped. For example,
            // [{"VehicleUniqueIdentifier":{"v1":"p"}}] yields just "p".
            if (vehicleToken != null && vehicleToken.Type != JTokenType.Null)
            {
                foreach (var vehicle in vehicleToken)
                {
                    var uri = vehicle["VehicleUniqueIdentifier"]?[PINNED_API_VERSION]?.ToString();
                    if (uri != null)
                    {
                        vehicleUris.Add(uri);
                    }
                }
            }

            var nameUris = new List<string>();
            var nameToken = cfs["Name"];
            if (nameToken != null && nameToken.Type != JTokenType.Null)
            {
                foreach (var name in nameToken)
                {
                    var uri = name["NameUniqueIdentifier"]?[PINNED_API_VERSION]?.ToString();
                    if (uri != null)
                    {
                        nameUris.Add(uri);
                    }
                }
            }

            // Related records are fetched one at a time, vehicles before names, with the same
            // token. Failures are dropped, so each array can be shorter than its list of URIs.
            var vehicleResponsesJson = await GetRelatedRecords(bearerToken, fromName, settings[CENTRAL_SQUARE_ENDPOINT_URI_SETTING_KEY], vehicleUris);
            var nameResponsesJson = await GetRelatedRecords(bearerToken, fromName, settings[CENTRAL_SQUARE_ENDPOINT_URI_SETTING_KEY], nameUris);

            // Construct the joined payload
            var joinedPayload = new JObject
            {
                ["CfsNumber"] = cfsNumber,
                ["Address"] = addressJson,
                ["Vehicle"] = vehicleResponsesJson,
                ["Name"] = nameResponsesJson
            };

            return joinedPayload;
        }

        private async Task<string> ObtainBearerToken(Dictionary<string, string> settings, bool tokenExpired = false)
        {
            var customerName = User.FindFirstValue(PrivateClaimNames.CustomerName);
            var environment = User.FindFirstValue(PrivateClaimNames.CustomerEnvironment);

            if (customerName == null || environment == null)
            {
                throw new KeyNotFoundException("Missing required claims for CentralSquare token acquisition.");
            }

            // Both claims must be present. A null claim throws, which GetCfs turns into a 500.
            string cacheKey = string.Format(CACHE_KEY_FORMAT, customerName, environment, CACHE_KEY_BEARER_TOKEN);

            string? cacheToken = null;
            // When a refresh is forced, the cache is not read. The new token then overwrites the
            // shared entry for every caller with these claims.
            if (!tokenExpired)
            {
                cacheToken = _memoryCache.Get<string>(cacheKey);
            }

            if (cacheToken == null || tokenExpired)
            {
                string endpointUri = settings[CENTRAL_SQUARE_ENDPOINT_URI_SETTING_KEY];
                string username = settings[CENTRAL_SQUARE_USERNAME_SETTING_KEY];
                string password = settings[CENTRAL_SQUARE_PASSWORD_SETTING_KEY];

                cacheToken = await LoginToCentralSquare(username, password, endpointUri);
                // The expiry is a fixed 24 hours whatever the token's real lifetime. A token that
                // dies sooner shows up as a 401, which GetCfs handles with its retry.
                _memoryCache.Set(cacheKey, cacheToken, TimeSpan.FromHours(TOKEN_CACHE_DURATION_HOURS));
            }

            return cacheToken;
        }

        private async Task<string> LoginToCentralSquare(string username, string password, string endpointUri)
        {
            // The dictionary reads above already throw if a key is absent. This check adds the
            // empty-string case.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Username and password are required.");
            }

            var httpClient = _httpClientFactory.CreateClient("PartnerCadApiClient");

            var frm = new Dictionary<string, string>
            {
                { "username", username },
                { "password", password }
            };

            var addressUri = new Uri(endpointUri);

            // Relative resolution replaces the last path segment of the base unless it ends with a
            // slash. A base ending in "/cad/" gives ".../cad/api/token", while one ending in
            // "/cad" gives ".../api/token".
            var tokenUri = new Uri(addressUri, GET_TOKEN_ENDPOINT);

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, tokenUri)
            {
                Content = new FormUrlEncodedContent(frm)
            };

            using var response = await httpClient.SendAsync(httpRequest);
            // A non-success status throws HttpRequestException carrying StatusCode, and GetCfs
            // branches on that code.
            response.EnsureSuccessStatusCode();

            var responseBody = await response.Content.ReadAsStringAsync();
            var tokenResponse = JObject.Parse(responseBody);
            var accessToken = tokenResponse["access_token"]?.ToString();

            return accessToken ?? throw new KeyNotFoundException("Access token not found in response.");
        }
        private async Task<JObject> SendAuthorizedGetRequestAsync(string accessToken, string fromUser, string baseEndpoint, string apiEndpoint)
        {
            var httpClient = _httpClientFactory.CreateClient("PartnerCadApiClient");

            var addressUri = new Uri(baseEndpoint);

            // When apiEndpoint is itself an absolute URI, it replaces the base entirely. Otherwise
            // it resolves as described for the token URI.
            var getUri = new Uri(addressUri, apiEndpoint);

            using var request = new HttpRequestMessage(HttpMethod.Get, getUri);

            request.Headers.Authorization =  new AuthenticationHeaderValue("Bearer", accessToken);
            // TryAddWithoutValidation lets a From value that is not an e-mail address through,
            // where the typed header would reject it.
            request.Headers.TryAddWithoutValidation("From", fromUser ?? "");

            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var responseBody = await response.Content.ReadAsStringAsync();

            // Parsing throws unless the body is a JSON object. For a related record, that error is
            // swallowed by the caller.
            return JObject.Parse(responseBody);
        }

        private async Task<JArray> GetRelatedRecords(string accessToken, string fromUser, string baseEndpoint, List<string> listOfUriPaths)
        {
            var responsesJson = new JArray();
            foreach (var uriPath in listOfUriPaths)
            {
                // Every exception here is ignored, including a 401. A failed related record
                // therefore never triggers the token refresh in GetCfs.
                try
                {
                    var responseJson = await SendAuthorizedGetRequestAsync(accessToken, fromUser, baseEndpoint, uriPath);
                    responsesJson.Add(responseJson);
                }
                catch (Exception)
                {
                    // Continue with other records even if one fails
                }
            }

            return responsesJson;
        }
    }
}
