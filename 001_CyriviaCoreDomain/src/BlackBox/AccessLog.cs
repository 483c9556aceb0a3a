/*
 * Holds one session record: which company and user signed in, the IP address with its resolved
 * country, state, city and coordinates, the origin URL and refresh token, and when the session
 * started, was last seen and ended.
 */
using System;

namespace Cyrivia.Core.Domain.BlackBox
{
    public class AccessLog
    {
        public Guid Id { get; set; }

        public Guid AccessLogId { get; set; }

        public Guid CompanyId { get; set; }
        public string Company { get; set; }

        //Location
        public string IpAddress { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string StateCode { get; set; }
        public string StateName { get; set; }
        public string CityName { get; set; }
        /// <summary>
        /// Nullable, so a record can exist without coordinates.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        public string UrlOrigin { get; set; }
        public string RefreshToken { get; set; }

        //User
        public Guid UserId { get; set; }
        public string UserName { get; set; }

        //Session
        public DateTime LoggedAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public DateTime? LoggedOutAt { get; set; }
    }
}
