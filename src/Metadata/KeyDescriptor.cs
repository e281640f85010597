using System;
using Microsoft.IdentityModel.Xml;

namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// A key published in metadata and what it is used for.
    /// </summary>
    public class KeyDescriptor
    {
        public KeyDescriptor(KeyInfo keyInfo)
        {
            this.KeyInfo = keyInfo ?? throw new ArgumentNullException(nameof(keyInfo));
        }

        public KeyInfo KeyInfo { get; }

        /// <summary>
        /// Unspecified leaves out the use attribute, so the key serves both signing and encryption.
        /// </summary>
        public KeyType Use { get; set; }
    }
}
