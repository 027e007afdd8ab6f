namespace PartnerCadApi.Models.Settings
{
    /// <summary>
    /// Partner settings, bound from the "PartnerCad" section of the configuration.
    /// </summary>
    public class PartnerCadSettings
    {
        /// <summary>
        /// Settings by customer name, then environment, then partner name; each partner holds
        /// key/value pairs such as "EndpointUri", "Username" and "Password".
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> Customers { get; set; } = new();
    }
}
