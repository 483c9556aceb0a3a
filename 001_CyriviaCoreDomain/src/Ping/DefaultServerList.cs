/*
 * One server entry: an int id, a domain name, a port and a type string.
 */
namespace Cyrivia.Core.Domain.Ping
{
    public class DefaultServerList
    {
        public int Id { get; set; }
        public string DomainName { get; set; }
        public int Port { get; set; }
        public string Type { get; set; }
    }
}
