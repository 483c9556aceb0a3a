/*
 * Holds a tenant's name, domain and contact details as plain settable strings; User exposes a
 * collection of these as its Tenants.
 */
namespace Cyrivia.Core.Domain.Profile
{
    public class Tenant
    {
        public string Id { get; set; }
        public string TenantName { get; set; }
        public string Domain { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Website { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
    }
}
