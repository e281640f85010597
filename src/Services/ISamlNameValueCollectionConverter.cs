using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.Extensions.Primitives;

namespace Cydetra.Saml.Services;

/// <summary>
/// Turns a query string, form or dictionary of request values into a NameValueCollection.
/// </summary>
public interface ISamlNameValueCollectionConverter
{
    NameValueCollection Convert(IEnumerable<KeyValuePair<string, StringValues>> collection);
}
