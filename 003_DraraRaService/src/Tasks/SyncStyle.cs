/*
 * Downloads one style's file into WorkDir\CurrentStyle and opens that folder in the file manager.
 * The style and its unmapped BOM materials are kept in static properties, so only one style is
 * current per process and each SyncOne replaces it. SyncCurrentStyleBack sends the file from that
 * folder back for the style SyncOne last set.
 */
using DraraRa.Service.Communication;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.DraraRa;
using DraraRa.Service.Model.SyncFiles;
using DraraRa.Service.Services;
using Hangfire;
using Hangfire.SQLite;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace DraraRa.Service.Tasks
{
    public class SyncStyle
    {
        /// <summary>
        /// Entry shape of currentStyleBoms, grouped under each BOM name.
        /// </summary>
        public class BomMaterial
        {
            public String MaterialNumber { get; set; }
            public String MaterialName { get; set; }
            public String Origin { get; set; }
            public String Preview { get; set; }

            public String BrowzwearType { get; set; }
        }
        DraraRaApiService service;
        public SyncStyle()
        {
            service = new DraraRaApiService();
        }
        /// <summary>
        /// Static, so every instance sees it, including instances running as jobs.
        /// </summary>
        public static List<(String bomName, List<BomMaterial> materials)> currentStyleBoms
        {
            get; set;
        }

        public static DraraRaStyle CurrentStyle
        {
            get; set;
        }

        /// <summary>
        /// One attempt only; after that the job stays Failed.
        /// </summary>
        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task SyncOne(string headerId)
        {
            // A failed lookup returns before anything changes, so the previous style stays
            // current.
            var result = service.GetStyle(headerId);
            if (!result.successfull)
            {
                return;
            }

            CurrentStyle = result.style;
            // The previous style's BOM materials go with it.
            currentStyleBoms = new List<(String bomName, List<BomMaterial> materials)>();

            var syncFolder = Path.Combine(SettingsService.WorkDir, "CurrentStyle");
            try
            {
                // Only top-level files are deleted; subfolders stay. Returning on an error leaves
                // CurrentStyle already pointing at the new style.
                if (Directory.Exists(syncFolder))
                {
                    var dir = new DirectoryInfo(syncFolder);
                    foreach (var fl in dir.GetFiles())
                    {
                        fl.Delete();
                    }
                }
            }
            catch (Exception)
            {
                //this is a weak point in the application. it can delete important files
                //from the HD
                return;
            }

            // With no Origin nothing is downloaded and the BOM list stays empty, but the folder is
            // still opened.
            if (!String.IsNullOrEmpty(result.style.Origin))
            {
                var downloader = new DownloadFile();
                Directory.CreateDirectory(syncFolder);
                // The local name is Origin's last segment; SyncCurrentStyleBack rebuilds this same
                // path from CurrentStyle.Origin.
                await downloader.Download(result.style.Origin, Path.Combine(syncFolder, Path.GetFileName(result.style.Origin)));
                var boms = service.GetStyleBomMaterials(headerId);
                // BOMs are set only on success; a failed call leaves this style without any.
                if (boms.success)
                {
                    currentStyleBoms = boms.notMapped;
                }
            }

            OSHelper.OpenPathInFileManager(syncFolder);
        }

        [AutomaticRetry(Attempts = 1, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public async Task SyncCurrentStyleBack()
        {
            // Without a style opened since the start there is nothing to send back.
            if (CurrentStyle == null)
                return;
            var syncFolder = Path.Combine(SettingsService.WorkDir, "CurrentStyle");
            var uiFile = Path.Combine(syncFolder, Path.GetFileName(CurrentStyle.Origin));
            // Nothing is sent when the file was never downloaded or has been removed.
            if (File.Exists(uiFile))
            {
                service.ReUploadMetadata(CurrentStyle.HeaderId, "Style", uiFile);
            }
        }
    }
}
