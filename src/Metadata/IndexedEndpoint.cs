using System;

namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// An endpoint that a message refers to by its index, such as an artifact resolution service.
    /// </summary>
    public class IndexedEndpoint : ProtocolEndpoint
    {
        public IndexedEndpoint(int index, Uri binding, Uri location)
            : base(binding, location)
        {
            this.Index = index;
        }

        public int Index { get; }
    }
}
