using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.Extensions.Primitives;

namespace Cydetra.Saml.Services;

/// <inheritdoc />
public class SamlNameValueCollectionConverter : ISamlNameValueCollectionConverter
{
    /// <inheritdoc />
    public NameValueCollection Convert(IEnumerable<KeyValuePair<string, StringValues>> collection)
    {
        var result = new NameValueCollection();
        foreach (var pair in collection)
        {
            // A repeated parameter keeps all its values, in the order they were sent.
            foreach (var value in pair.Value)
            {
                result.Add(pair.Key, value);
            }
        }

        return result;
    }
}
