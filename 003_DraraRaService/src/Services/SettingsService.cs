/*
 * Serves the service's configuration from two sources: fixed connection values held in static
 * fields of SettingConstants, and key/value settings stored in the Settings table of
 * PersistentDBContext. The read-only properties of SettingsService return the constants as they
 * stand. companyName and WorkDir put defaults over stored values. Get and Set each open a fresh
 * context inside a lock on PersistentDBContext.Lock, so settings reads and writes from different
 * threads run one at a time.
 */
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.Settings;
using System;
using System.IO;
using System.Linq;

namespace DraraRa.Service.Services
{
    /// <summary>
    /// These fields are public and not readonly, so any code can reassign them, and the matching
    /// SettingsService properties then return the new value.
    /// </summary>
    public static class SettingConstants
    {
        public static string authUrl = "https://auth.example/ids";
        public static string clientId = "YOUR_CLIENT_ID";
        public static string clientSecret = "YOUR_CLIENT_SECRET";
        public static string callbackUrl = "http://127.0.0.1:8888/";
        public static string apiServerName = "https://api.example/";
        public static string signalrServerName = "https://sync-hub.example/sync";
        public static string signalrAccessKey = "";

        public static string currentVersion = "1.1.3";
        public static string newVersionsJsonLocation = "https://updates.example/PROD/win/version.js";
    }
    public static class SettingsService
    {
        public static string authUrl
        {
            get
            {
                return SettingConstants.authUrl;
            }
        }
        public static string clientId
        {
            get
            {
                return SettingConstants.clientId;
            }
        }
        public static string clientSecret
        {
            get
            {
                return SettingConstants.clientSecret;
            }
        }
        /// <summary>
        /// Falls back to "SampleCompany" when the "CompanyName" setting is missing or empty. Get is
        /// called twice, so each read opens two contexts.
        /// </summary>
        public static string companyName { 
            get 
            {
                if (string.IsNullOrEmpty(Get("CompanyName")))
                {
                    return "SampleCompany";
                }
                return Get("CompanyName");
            } 
        }
        public static string callbackUrl
        {
            get
            {
                return SettingConstants.callbackUrl;
            }
        }
        public static string apiServerName
        {
            get
            {
                return SettingConstants.apiServerName; 
            }
        }
        public static string signalrServerName
        {
            get
            {
                return  SettingConstants.signalrServerName;
            }
        }
        public static string signalrAccessKey
        {
            get
            {
                return SettingConstants.signalrAccessKey;
            }
        }
        /// <summary>
        /// The setter stores only the base folder, while the getter appends companyName. Setting
        /// C:\Data with company SampleCompany reads back as C:\Data\SampleCompany, so passing a
        /// getter result back to the setter nests the company folder twice.
        /// </summary>
        public static string WorkDir
        {
            set
            {
                Set("WorkDir", value);
            }
            get
            {
                var workDir = Get("WorkDir");
                if (string.IsNullOrEmpty(workDir))
                {
                    // Stores the Documents\DraraRa default, so later reads find a value and skip
                    // this branch.
                    Set("WorkDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DraraRa"));
                }

                return Path.Combine(Get("WorkDir"), companyName);
            }
        }
        /// <summary>
        /// Returns the value of the first row whose key matches, or null when no row matches.
        /// </summary>
        public static string Get(string key)
        {
            string value;

            lock (PersistentDBContext.Lock)
            {
                using (var context = new PersistentDBContext())
                {
                    value = context.Settings.FirstOrDefault(k => k.key == key)?.value;
                }
            }

            return value;
        }

        /// <summary>
        /// Replaces rather than edits: the first matching row is removed and a new row added, and
        /// one SaveChanges commits both.
        /// </summary>
        public static void Set(string key, string value)
        {
            lock (PersistentDBContext.Lock)
            {
                using (var context = new PersistentDBContext())
                {
                    var setting = context.Settings.Where(s => s.key == key).FirstOrDefault();

                    if (setting != null)
                    {
                        context.Settings.Remove(setting);
                    }

                    context.Settings.Add(new Setting()
                    {
                        key = key,
                        value = value
                    });
                    context.SaveChanges();
                }
            }
        }
    }
}
