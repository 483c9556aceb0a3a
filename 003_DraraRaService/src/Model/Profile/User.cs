/*
 * Profile of a signed-in user, with tenant memberships and the tenants the user administers. The
 * full name and initials are computed from FirstName and LastName on each read.
 */
using System;
using System.Collections.Generic;
using Cyrivia.Core.Domain.Profile;

namespace DraraRa.Service.Model.Profile
{
    public class User {
        public string Id { get; set; }
        public string ConnectionId { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string AccountType { get; set; }
        public string Culture { get; set; }
        public IEnumerable<Tenant> Tenants { get; set; }
        public IEnumerable<string> AdminOfTenants { get; set; }
        public string License { get; set; }
        /// <summary>
        /// A null part is formatted as empty, so a null FirstName gives " Last".
        /// </summary>
        public string FullName { get { return String.Format("{0} {1}", FirstName, LastName); } }
        public string UserInitials { 
            get { 
                // Takes the first letter of each non-empty word and uppercases them: "ann" and
                // "van dyke" give "AVD", and null names give "".
                string[] names = FullName.Split(' ');
                string initials = "";
                foreach (var name in names) {
                    initials += name.Length>0? name.Substring(0,1) : "";
                }
                return initials.ToUpper(); 
            } 
        }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
