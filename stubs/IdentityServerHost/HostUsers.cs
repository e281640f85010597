// Stand-in for the identity server that hosts the SAML plug-in: the users of appsettings.json.
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace IdentityServerHost
{
    public class HostUsers
    {
        private readonly IEnumerable<HostUser> users;

        public HostUsers(IEnumerable<HostUser> users)
        {
            this.users = users ?? new List<HostUser>();
        }

        public HostUser Find(string name, string password)
        {
            return this.users.FirstOrDefault(x => x.Name == name && x.Password == password);
        }

        public HostUser FindBySubjectId(string subjectId)
        {
            return this.users.FirstOrDefault(x => x.SubjectId == subjectId);
        }

        /// <summary>
        /// The claims the sign-in cookie carries; "sub" is the claim the plug-in reads the subject from.
        /// </summary>
        public static IEnumerable<Claim> GetClaims(HostUser user)
        {
            yield return new Claim("sub", user.SubjectId);
            yield return new Claim("name", user.Name);
            yield return new Claim("email", user.Email);
        }
    }
}
