// Stand-in for the maker's licence check. No licence server or key format is available here, so
// this check always refuses: it never passes any licensee or key.
using System;

namespace Cydetra.Saml
{
    public static class LicensingService
    {
        public static void VerifyLicenseKey(string licensee, string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licensee) || string.IsNullOrWhiteSpace(licenseKey))
            {
                throw new InvalidOperationException("No licensee or licence key is configured for the SAML plugin.");
            }

            throw new InvalidOperationException($"The licence key for '{licensee}' is not valid.");
        }
    }
}
