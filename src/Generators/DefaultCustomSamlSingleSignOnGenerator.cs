/*
 * No-op customization step: CreateResponse returns the given response unchanged, as an already
 * completed task, and ignores the request.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators
{
    public class DefaultCustomSamlSingleSignOnGenerator : ICustomSamlSingleSignOnGenerator
    {
        public Task<SamlResponse> CreateResponse(SamlResponse response, ValidatedSamlMessage request)
        {
            return Task.FromResult(response);
        }
    }
}
