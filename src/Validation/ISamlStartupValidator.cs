/*
 * Contract for asynchronous startup checks that receive a System.IServiceProvider to resolve
 * services from.
 */
using System;
using System.Threading.Tasks;

namespace Cydetra.Saml.Validation;

public interface ISamlStartupValidator
{
    Task Validate(IServiceProvider services);
}
