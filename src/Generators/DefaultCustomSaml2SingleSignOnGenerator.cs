/*
 * Default single sign-on response hook: it hands back the given response unchanged as a completed
 * task and ignores the validated request.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators
{
    public class DefaultCustomSaml2SingleSignOnGenerator : ICustomSaml2SingleSignOnGenerator
    {
        public Task<Saml2Response> CreateResponse(Saml2Response response, ValidatedSamlMessage request)
        {
            return Task.FromResult(response);
        }
    }
}
