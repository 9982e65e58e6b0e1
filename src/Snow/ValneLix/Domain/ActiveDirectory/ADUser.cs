using System;
using System.Configuration;
using System.DirectoryServices.Protocols;

namespace Snow.ValneLix.Domain.ActiveDirectory
{
    /// <summary>
    /// A user of the directory, found by sAMAccountName over LDAP. The directory's host, port and
    /// search base are the DirectoryHost, DirectoryPort and DirectorySearchBase app settings.
    /// </summary>
    public class ADUser
    {
        public string mail { get; private set; }

        public ADUser(string userId)
        {
            var settings = ConfigurationManager.AppSettings;
            using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(settings["DirectoryHost"], int.Parse(settings["DirectoryPort"]))))
            {
                connection.AuthType = AuthType.Anonymous;
                connection.SessionOptions.ProtocolVersion = 3;
                var response = (SearchResponse)connection.SendRequest(new SearchRequest(settings["DirectorySearchBase"], "(sAMAccountName=" + userId + ")", SearchScope.Subtree, "mail"));
                if (response.Entries.Count == 0)
                    throw new Exception("User '" + userId + "' not found in the directory.");
                DirectoryAttribute mailAttribute = response.Entries[0].Attributes["mail"];
                mail = mailAttribute == null ? "" : (string)mailAttribute[0];
            }
        }
    }
}
