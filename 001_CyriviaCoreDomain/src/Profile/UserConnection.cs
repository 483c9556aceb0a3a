/*
 * A user's connection count for one URL and application path; UserConnectionDetails keeps only the
 * URL and path, without the user or count.
 */
namespace Cyrivia.Core.Domain.Profile
{
    public class UserConnection
    {
        public string UserId { get; set; }
        public string Username { get; set; }
        public string Url { get; set; }
        public int ConnectionsNumber { get; set; }
        public string ApplicationPath { get; set; }
    }
}

namespace Cyrivia.Core.Domain.Profile
{
    public class UserConnectionDetails
    {
        public string Url { get; set; }
        public string ApplicationPath { get; set; }
    }
}
