/*
 * Resolves a partner's key/value settings by walking the three dictionary levels of
 * PartnerCadSettings.Customers, keyed by the customer name and environment taken from the caller's
 * claims, and stopping at the first level that has no entry.
 */
using PartnerCadApi.Models.Settings;
using PartnerCadApi.Models.Shared;
using System.Security.Claims;

namespace PartnerCadApi.Utilities
{
    public static class Settings
    {
        /// <summary>
        /// Returns the key/value settings of the named partner for the caller's customer and
        /// environment claims. Throws KeyNotFoundException naming the claim, customer,
        /// environment or partner that is missing.
        /// </summary>
        public static Dictionary<string, string> GetPartnerSettings(PartnerCadSettings appSettings, ClaimsPrincipal user, string partnerName)
        {
            // FindFirstValue returns null when the claim is absent, and the throw turns that into
            // a KeyNotFoundException that names the claim.
            var customerName = user.FindFirstValue(PrivateClaimNames.CustomerName) ?? throw new KeyNotFoundException($"Missing claim: {PrivateClaimNames.CustomerName}");
            var environment = user.FindFirstValue(PrivateClaimNames.CustomerEnvironment) ?? throw new KeyNotFoundException($"Missing claim: {PrivateClaimNames.CustomerEnvironment}");

            // The levels are checked in order, so the message names the first missing key: an
            // unknown customer is reported before its environment is looked up.
            if (!appSettings.Customers.TryGetValue(customerName, out var environments))
            {
                throw new KeyNotFoundException($"No settings for customer: {customerName}");
            }

            if (!environments.TryGetValue(environment, out var partners))
            {
                throw new KeyNotFoundException($"No settings for environment {environment} of customer {customerName}");
            }

            // The dictionary returned is the one held by the settings object, so a caller that
            // changes it changes the bound settings.
            return partners.TryGetValue(partnerName, out var settings)
                ? settings
                : throw new KeyNotFoundException($"No {partnerName} settings for environment {environment} of customer {customerName}");
        }
    }
}
