using System.Threading.Tasks;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// One step of a validation chain.
    /// </summary>
    public interface IValidator
    {
        Task<SamlValidationResult> Validate();
    }
}
