using PartnerCadApi.Models.Auth;

namespace PartnerCadApi.Interfaces
{
    // This interface defines the contract for a basic identity provider, which is responsible for handling authentication and authorization using a simple username/password mechanism.
    public interface IBasicIdentityProvider
    {
        /// <summary>
        /// Supplies the HttpClient the provider uses for its outbound calls, and is expected before
        /// Login is called.
        /// </summary>
        void Configure(System.Net.Http.HttpClient httpClient);

        // This method is responsible for handling the login process for the partner API. It takes a JSON element containing the user's login request data and returns a Task containing a BasicAuthResponseData object.
        Task<BasicAuthResponseData> Login(System.Text.Json.JsonElement loginRequest);
    }
}
