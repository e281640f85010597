using System.Security.Cryptography;

namespace Cydetra.Saml
{
    /// <summary>
    /// Random bytes for values that must not be guessable, such as grant keys and relay states.
    /// </summary>
    public static class SamlCryptoRandom
    {
        public static byte[] CreateRandomBytes(int length)
        {
            // A cryptographic generator, since the bytes become keys that stand in for a stored
            // request or message.
            return RandomNumberGenerator.GetBytes(length);
        }
    }
}
