/*
 * Tracks download progress in an in-memory cache keyed by download id, with each entry expiring
 * one day after it is created. Create replaces any entry for the id, while GetOrCreate keeps an
 * existing one. Callers change the returned entry object in place, and later reads return that
 * same cached object. DownloadProgressEntryDisplay gives a view whose Filename shows only the file
 * name part of the stored path.
 */
using System;
using System.IO;
using Microsoft.Extensions.Caching.Memory;

namespace DraraRa.Service.Services.Download
{
    public class DownloadProgressStorage
    {
        private readonly IMemoryCache memoryCache;

        public DownloadProgressStorage(IMemoryCache memoryCache)
        {
            this.memoryCache = memoryCache;
        }

        public DownloadProgressEntry Create(string downloadId)
        {
            // Set overwrites any entry under the key and returns the new zeroed entry.
            return memoryCache.Set(GetCacheKey(downloadId), new DownloadProgressEntry() { Progress = 0, BytesLoaded = 0, BytesTotal = null }, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(1)
            });
        }

        public DownloadProgressEntry GetOrCreate(string downloadId)
        {
            // The factory runs only when the key is absent, so an existing entry keeps its
            // progress and its original expiry.
            return memoryCache.GetOrCreate(GetCacheKey(downloadId), cacheEntry =>
            {
                cacheEntry.SetAbsoluteExpiration(TimeSpan.FromDays(1));
                return new DownloadProgressEntry() { Progress = 0, BytesLoaded = 0, BytesTotal = null };
            });
        }

        public DownloadProgressEntry Get(string downloadId)
        {
            // Returns null when the id was never created, was removed or has expired.
            return memoryCache.Get<DownloadProgressEntry>(GetCacheKey(downloadId));
        }

        public void Remove(string downloadId)
        {
            memoryCache.Remove(GetCacheKey(downloadId));
        }

        private string GetCacheKey(string downloadId)
        {
            // The prefix keeps these keys apart from other users of the shared cache, e.g. id 42
            // becomes Bp:DownloadFile:42.
            return "Bp:DownloadFile:" + downloadId;
        }
    }

    public class DownloadProgressEntry
    {
        public string Filename { get; set; }
        public double Progress { get; set; }
        public long BytesLoaded { get; set; }
        public long? BytesTotal { get; set; }

        /// <summary>
        /// Copies the values into the display subclass; its Filename setter stores the full path in
        /// the base property.
        /// </summary>
        public DownloadProgressEntryDisplay ToDownloadProgressEntryDisplay()
        {
            return new DownloadProgressEntryDisplay
            {
                Filename = this.Filename,
                BytesLoaded = this.BytesLoaded,
                BytesTotal = this.BytesTotal,
                Progress = this.Progress
            };
        }
    }

    public class DownloadProgressEntryDisplay : DownloadProgressEntry
    {
        /// <summary>
        /// Declared with new rather than override, so code holding the object as
        /// DownloadProgressEntry still sees the full path. For example, /data/report.pdf is shown
        /// as report.pdf.
        /// </summary>
        public new string Filename
        {
            get
            {
                if (!string.IsNullOrEmpty(base.Filename))
                {
                    return Path.GetFileName(base.Filename);
                }

                return "";
            }
            set { base.Filename = value; }
        }

        /// <summary>
        /// Returns the stored path unchanged, including its directories.
        /// </summary>
        public string Fullname
        {
            get { return base.Filename; }
        }
    }
}
