/*
 * Runs the PartnerCadApi host in memory through WebApplicationFactory and sends GET requests for a
 * CFS with signed JWTs, while the named "PartnerCadApiClient" HttpClient is routed to an
 * in-process handler that records every outgoing request. CreateServer supplies bearer validation
 * and one partner setting (acme, prod, CentralSquare) through configuration. CreateToken signs
 * tokens with the same key, issuer and audience, so the host accepts them. Each test builds its
 * own PartnerHandler and server, so recorded requests and login counts start empty. The tests
 * cover the joined CFS record, reuse and retry of partner logins, passing of partner statuses, 400
 * messages and a request with no token.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace PartnerCadApi.Tests
{
    public class CentralSquareControllerTests
    {
        private const string Issuer = "test-issuer";
        private const string Audience = "test-audience";
        /// <summary>
        /// HS256 needs a key of at least 256 bits, which this string meets; CreateServer gives the
        /// host the same bytes base64-encoded, so tokens signed here validate there.
        /// </summary>
        private static readonly byte[] SigningKey = Encoding.UTF8.GetBytes("a test signing key of at least 32 bytes");

        /// <summary>
        /// Partner path of CFS "2026-1" relative to the configured endpoint; the first test expects
        /// the GET to go to the endpoint followed by this path.
        /// </summary>
        private const string CfsPath = "api/cad/v1/cfs_core/2026-1";

        /// <summary>
        /// Stands in for the partner's server as the primary handler of the "PartnerCadApiClient"
        /// client: logins answer numbered tokens, GETs answer the record under their path or 404.
        /// </summary>
        private sealed class PartnerHandler : HttpMessageHandler
        {
            /// <summary>
            /// Holds every request in arrival order, logins included; Logins counts the POSTs among
            /// them.
            /// </summary>
            public readonly List<HttpRequestMessage> Requests = new();
            /// <summary>
            /// Checked only after the login branch, so logins always succeed; tests replace it to
            /// reject GETs that carry a given token.
            /// </summary>
            public Func<HttpRequestMessage, bool> Unauthorized = _ => false;
            /// <summary>
            /// Keys are paths with the "/cad/" endpoint prefix removed; the CFS record links its
            /// vehicles and names by these same paths in their v1 fields.
            /// </summary>
            public Dictionary<string, string> Records = new()
            {
                [CfsPath] = """
                    {"Address": {"Street": "1 Main St"},
                     "Vehicle": [{"VehicleUniqueIdentifier": {"v1": "api/cad/v1/vehicle/1"}}, {"VehicleUniqueIdentifier": {"v1": "api/cad/v1/vehicle/2"}}],
                     "Name": [{"NameUniqueIdentifier": {"v1": "api/cad/v1/name/1"}}, {"NameUniqueIdentifier": {"v1": "api/cad/v1/name/2"}}]}
                    """,
                ["api/cad/v1/vehicle/1"] = """{"Plate": "V1"}""",
                ["api/cad/v1/vehicle/2"] = """{"Plate": "V2"}""",
                ["api/cad/v1/name/1"] = """{"LastName": "N1"}""",
                ["api/cad/v1/name/2"] = """{"LastName": "N2"}""",
            };

            public int Logins => Requests.Count(r => r.Method == HttpMethod.Post);

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests.Add(request);
                var path = request.RequestUri!.AbsolutePath["/cad/".Length..];
                HttpResponseMessage response;
                if (request.Method == HttpMethod.Post && path == "api/token")
                {
                    // The request is added before this runs, so the first login answers "token1"
                    // and the second "token2"; the retry test rejects by that token value.
                    response = new(HttpStatusCode.OK) { Content = new StringContent($$"""{"access_token": "token{{Logins}}"}""") };
                }
                else if (Unauthorized(request))
                {
                    response = new(HttpStatusCode.Unauthorized);
                }
                else
                {
                    // Unknown paths answer 404, which the not-found test uses both for an unknown
                    // CFS and for a removed linked name.
                    response = Records.TryGetValue(path, out var record)
                        ? new(HttpStatusCode.OK) { Content = new StringContent(record) }
                        : new(HttpStatusCode.NotFound);
                }
                return Task.FromResult(response);
            }
        }

        /// <summary>
        /// Each call builds a new factory and host, so cached partner tokens are not shared between
        /// servers. ConfigureTestServices runs after Program's registrations, so this handler
        /// becomes the primary handler of the named client.
        /// </summary>
        private static TestServer CreateServer(PartnerHandler partner)
        {
            var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                builder.UseEnvironment("Testing");
                builder.UseSetting("Authentication:Schemes:Bearer:ValidIssuer", Issuer);
                builder.UseSetting("Authentication:Schemes:Bearer:ValidAudiences:0", Audience);
                builder.UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Issuer", Issuer);
                builder.UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Value", Convert.ToBase64String(SigningKey));
                // The ':' separators bind this to Customers["acme"]["prod"]["CentralSquare"]; the
                // trailing slash keeps "cad/" in the URI when a relative path is joined to it.
                builder.UseSetting("PartnerCad:Customers:acme:prod:CentralSquare:EndpointUri", "http://partner.test/cad/");
                builder.UseSetting("PartnerCad:Customers:acme:prod:CentralSquare:Username", "user");
                builder.UseSetting("PartnerCad:Customers:acme:prod:CentralSquare:Password", "secret");
                builder.ConfigureTestServices(services => services.AddHttpClient("PartnerCadApiClient").ConfigurePrimaryHttpMessageHandler(() => partner));
            });
            return factory.Server;
        }

        private static string CreateToken(params (string Name, string Value)[] claims)
        {
            return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer,
                Audience = Audience,
                Claims = claims.ToDictionary(c => c.Name, c => (object)c.Value),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(SigningKey), SecurityAlgorithms.HmacSha256),
            });
        }

        /// <summary>
        /// Carries the subject, which the first test expects in the partner's From header, and the
        /// customer and environment that select the acme/prod settings.
        /// </summary>
        private static readonly string CallerToken = CreateToken(("sub", "dispatcher@acme"), ("custname", "acme"), ("custenv", "prod"));

        /// <summary>
        /// Sends the request path as it is, so that a route value such as "." is not removed as a
        /// dot segment on the way; an empty token sends no Authorization header.
        /// </summary>
        private static async Task<(int Status, string Body)> GetCfs(TestServer server, string cfsNumber, string? token = null)
        {
            var context = await server.SendAsync(c =>
            {
                c.Request.Method = HttpMethods.Get;
                c.Request.Path = "/api/v1/CentralSquare/cfs/" + cfsNumber;
                // A null token falls back to CallerToken; only an empty one leaves the header out.
                if (token != "")
                {
                    c.Request.Headers.Authorization = "Bearer " + (token ?? CallerToken);
                }
            });
            return (context.Response.StatusCode, await new StreamReader(context.Response.Body).ReadToEndAsync());
        }

        [Fact]
        public async Task GetCfs_JoinsAddressVehiclesAndNames_AndReusesCachedToken()
        {
            var partner = new PartnerHandler();
            var server = CreateServer(partner);

            var (status, body) = await GetCfs(server, "2026-1");

            Assert.Equal(StatusCodes.Status200OK, status);
            var cfs = JObject.Parse(body);
            Assert.Equal("2026-1", (string?)cfs["CfsNumber"]);
            Assert.Equal("1 Main St", (string?)cfs["Address"]?["Street"]);
            Assert.Equal(new[] { "V1", "V2" }, cfs["Vehicle"]!.Select(v => (string?)v["Plate"]));
            Assert.Equal(new[] { "N1", "N2" }, cfs["Name"]!.Select(n => (string?)n["LastName"]));
            var get = partner.Requests.First(r => r.Method == HttpMethod.Get);
            Assert.Equal("http://partner.test/cad/" + CfsPath, get.RequestUri!.ToString());
            Assert.Equal("dispatcher@acme", get.Headers.GetValues("From").Single());
            Assert.Equal("token1", get.Headers.Authorization?.Parameter);

            // Logins stays at 1 after a second request, so the token from the first login has to
            // be reused across requests to the same server.
            Assert.Equal(StatusCodes.Status200OK, (await GetCfs(server, "2026-1")).Status);
            Assert.Equal(1, partner.Logins);
        }

        [Fact]
        public async Task GetCfs_PartnerUnauthorized_LogsInOnceMoreThenGivesUp()
        {
            // Only token1 is rejected: the first GET fails, a second login yields token2, and the
            // CFS and all four linked records are then fetched with it.
            var partner = new PartnerHandler { Unauthorized = r => r.Headers.Authorization?.Parameter == "token1" };
            var (status, body) = await GetCfs(CreateServer(partner), "2026-1");
            Assert.Equal(StatusCodes.Status200OK, status);
            Assert.Equal(2, partner.Logins);
            Assert.Equal(2, JObject.Parse(body)["Vehicle"]!.Count());

            // Every GET is rejected here; two logins in all means one retry after the 401 and then
            // a 500 rather than further logins.
            partner = new PartnerHandler { Unauthorized = r => r.Method == HttpMethod.Get };
            Assert.Equal(StatusCodes.Status500InternalServerError, (await GetCfs(CreateServer(partner), "2026-1")).Status);
            Assert.Equal(2, partner.Logins);
        }

        [Fact]
        public async Task GetCfs_PartnerNotFound_PassesCfsStatusAndLeavesOutLinkedRecord()
        {
            var partner = new PartnerHandler();
            // Name 1 now answers 404, and the expected result keeps only N2 instead of failing the
            // whole request.
            partner.Records.Remove("api/cad/v1/name/1");
            var server = CreateServer(partner);

            // No record exists for 2026-2, so the partner's 404 is expected back as the response
            // status.
            Assert.Equal(StatusCodes.Status404NotFound, (await GetCfs(server, "2026-2")).Status);

            var (status, body) = await GetCfs(server, "2026-1");
            Assert.Equal(StatusCodes.Status200OK, status);
            var cfs = JObject.Parse(body);
            Assert.Equal(new[] { "N2" }, cfs["Name"]!.Select(n => (string?)n["LastName"]));
        }

        [Theory]
        [InlineData(".", "acme", "prod", "dispatcher", "CFS number is invalid.")]
        [InlineData("2026-1", "acme", null, "dispatcher", "Missing claim: custenv")]
        [InlineData("2026-1", "acme", "prod", null, "Missing claim: sub")]
        [InlineData("2026-1", "other", "prod", "dispatcher", "No settings for customer: other")]
        [InlineData("2026-1", "acme", "test", "dispatcher", "No settings for environment test of customer acme")]
        public async Task GetCfs_BadRequest_SaysWhatIsWrong(string cfsNumber, string customer, string? environment, string? sub, string message)
        {
            // custname is always present; the environment or sub claim is left out when its value
            // is null, which gives the missing-claim cases.
            var claims = new List<(string, string)> { ("custname", customer) };
            if (environment != null) claims.Add(("custenv", environment));
            if (sub != null) claims.Add(("sub", sub));
            var partner = new PartnerHandler();

            var (status, body) = await GetCfs(CreateServer(partner), cfsNumber, CreateToken(claims.ToArray()));

            Assert.Equal(StatusCodes.Status400BadRequest, status);
            Assert.Contains(message, body);
            // No partner request in any case, so the CFS number, claims and settings are all
            // checked before a login.
            Assert.Empty(partner.Requests);
        }

        [Fact]
        public async Task GetCfs_WithoutToken_IsUnauthorized()
        {
            var partner = new PartnerHandler();
            // An empty token sends no Authorization header, so authentication answers 401 and the
            // partner is never called.
            Assert.Equal(StatusCodes.Status401Unauthorized, (await GetCfs(CreateServer(partner), "2026-1", "")).Status);
            Assert.Empty(partner.Requests);
        }
    }
}
