namespace Cydetra.Saml.Services;

/// <summary>
/// This is used as part of the ISamlInteractionService, to show the pending Sign Out requests
/// </summary>
public class SingleSignOutRequest
{
    public string BindingType { get; }
    
    public string Request { get; }
    
    public string? Origin { get; }

    public SingleSignOutRequest(string bindingType, string request, string? origin)
    {
        BindingType = bindingType;
        Request = request;
        Origin = origin;
    }
}
