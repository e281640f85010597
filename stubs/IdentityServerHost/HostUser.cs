// Stand-in for the identity server that hosts the SAML plug-in: a user of appsettings.json.
namespace IdentityServerHost
{
    public class HostUser
    {
        public string SubjectId { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public string Email { get; set; }
    }
}
