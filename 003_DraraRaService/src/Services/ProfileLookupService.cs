/*
 * Looks up a user's profile and tenants through DraraRaApiService. GetUser caches each user's
 * profile in IMemoryCache. GetCompanies keeps only the most recent user's tenant list in instance
 * fields and refetches whenever a different user id is requested.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivia.Core.Domain.Profile;

namespace DraraRa.Service.Services
{
    public class ProfileLookupService
    {
        private readonly DraraRaApiService _draraRaApiService;
        private List<Tenant> Tenants;
        private readonly IMemoryCache _memoryCache;

        private string lastUsedUserId;

        public ProfileLookupService(DraraRaApiService draraRaApiService, IMemoryCache memoryCache)
        {
            _draraRaApiService = draraRaApiService;
            _memoryCache = memoryCache;

        }

        public User GetUser(string userId)
        {
            // A cached null counts as a miss, so a user whose lookup returned null is fetched
            // again on the next call.
            if (!_memoryCache.TryGetValue("__usrcch_" + userId, out object user) || user == null)
            {
                var info = _draraRaApiService.UserInfo(userId, null);
                // The entry lives 755 hours past its last access, and each read restarts that
                // period.
                var cacheEntryOptions = new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromHours(755));
                // Set returns the stored value, so the freshly fetched info is returned directly.
                return _memoryCache.Set("__usrcch_" + userId, info, cacheEntryOptions);
            }
            return (User)user;
        }

        public Tenant GetCompany(string userId, string domain)
        {
            return GetCompanies(userId).FirstOrDefault(t => t.Domain == domain);
        }

        public List<Tenant> GetCompanies(string userId)
        {
            // Only one user's tenants are held. Alternating requests for users A, B, A fetch three
            // times.
            if (lastUsedUserId != userId)
            {
                lastUsedUserId = userId;
                Tenants = null;
            }
            // If UserInfo returns null, Tenants stays null and a fresh empty list is returned, so
            // the same user is fetched again next time.
            return Tenants ?? (Tenants = _draraRaApiService.UserInfo(userId, null)?.Tenants.ToList()) ?? new List<Tenant>();
        }
    }
}
