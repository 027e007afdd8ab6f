namespace PartnerCadApi.Models.Auth
{
    /// <summary>
    /// The result of IBasicIdentityProvider.Login. Nothing reads its members yet, so it has none.
    /// </summary>
    public class BasicAuthResponseData
    {
    }
}
