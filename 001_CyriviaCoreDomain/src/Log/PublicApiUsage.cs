/*
 * Counts calls by a company to one endpoint within an hour, alongside a total for that hour across
 * all endpoints.
 */
using System;

namespace Cyrivia.Core.Domain.Log
{
    public class PublicApiUsage
    {
        public string Id { get; set; }
        public string companyId { get; set; }
        public int callsNumber { get; set; }
        public int totalCallsAllAPIsThisHour { get; set; }
        public string endpoint { get; set; }
        public DateTime hourOfTheDay { get; set; }
    }
}
