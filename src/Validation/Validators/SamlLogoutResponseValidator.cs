using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Checks that the parsed message is a LogoutResponse; parsing has already required its status.
    /// A status other than success is accepted: the service provider has answered, and iterative
    /// logout moves on to the next one with the state its relay state names.
    /// </summary>
    internal class SamlLogoutResponseValidator : ValidatorDecorator
    {
        public SamlLogoutResponseValidator(IValidator validator)
            : base(validator)
        {
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            if (!(validatedMessage.Message is SamlResponse logoutResponse) || logoutResponse.Type != "LogoutResponse")
            {
                return Invalid(validatedMessage, "Invalid SAML Response", "Invalid response type");
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
