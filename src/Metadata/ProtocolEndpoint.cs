using System;

namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// An endpoint in metadata: where a service is reached and over which binding.
    /// </summary>
    public class ProtocolEndpoint
    {
        public ProtocolEndpoint(Uri binding, Uri location)
        {
            this.Binding = binding ?? throw new ArgumentNullException(nameof(binding));
            this.Location = location ?? throw new ArgumentNullException(nameof(location));
        }

        public Uri Binding { get; }

        public Uri Location { get; }
    }
}
