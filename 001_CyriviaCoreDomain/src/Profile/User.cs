/*
 * A user profile with names, contact, account, culture, license, tenant membership and timestamps.
 * FullName and UserInitials are computed from FirstName and LastName on every read.
 */
using System;
using System.Collections.Generic;

namespace Cyrivia.Core.Domain.Profile
{
    public class User
    {
        public string Id { get; set; }
        public string ConnectionId { get; set; }

        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName{ get; set; }

        public string FullName { get {
            // A null part formats as empty, so FirstName "ab" with no LastName gives "ab " with a
            // trailing space.
            return string.Format("{0} {1}", FirstName, LastName);
        }}

        public string UserInitials
        {
            get
            {
                string[] splittedName = FullName.Split(' ');
                string acronim = "";
                foreach (string word in splittedName)
                {
                    // Empty words left by doubled or trailing spaces are skipped: "ab cd" gives
                    // "AC", and two null names give an empty string.
                    acronim += (word.Length > 0) ? word.Substring(0, 1) : "";
                }

                return acronim.ToUpper();
            }
        }

        public string Email { get; set; }
        public string AccountType { get; set; }
        public string Culture { get; set; }
        public IEnumerable<Tenant> Tenants{ get; set; }
        public IEnumerable<string> AdminOfTenants { get; set; }
        public string License { get; set; }

		public DateTime CreatedAt { get; set; }
		public DateTime UpdatedAt { get; set; }
	}
}
