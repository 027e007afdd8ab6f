namespace PartnerCadApi.Models.Shared
{
    /// <summary>
    /// Names used for custom, private, claims in JWT tokens. By convention, these are short names to reduce the size of tokens.
    /// </summary>
    public static class PrivateClaimNames
    {
        /// <summary>
        /// This is the name used for the customer name claim in JWT tokens.
        /// </summary>
        public const string CustomerName = "custname";
        /// <summary>
        /// This is the name used for the customer environment claim in JWT tokens.
        /// </summary>
        public const string CustomerEnvironment = "custenv";
    }
}
