/*
 * Entity Framework Core context over a SQLite file named DraraRaService.db in the user's
 * ApplicationData\DraraRa folder, exposing settings, synced files, tags and uploads.
 */
using System;
using DraraRa.Service.Model.FileUpload;
using DraraRa.Service.Model.Settings;
using DraraRa.Service.Model.SyncFiles;
using DraraRa.Service.Tasks;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace DraraRa.Service.Helpers
{
    public class PersistentDBContext : DbContext
    {
        public PersistentDBContext()
        {
            // Runs on every construction: it creates the database and its tables when they are
            // absent, but leaves an existing schema unchanged.
            Database.EnsureCreated();
        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionbuilder)
        {            
            // SQLite creates the database file but not the DraraRa folder it sits in.
            optionbuilder.UseSqlite("Data Source=" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraraRa", "DraraRaService.db"));
        }

        public DbSet<Setting> Settings { get; set; }
        public DbSet<SyncFile> Files { get; set; }
        public DbSet<Tag> Tags { get; set; }
        public DbSet<FileUpload> Uploads { get; set; }

        static private bool _created = false;
        public static object Lock = new object();
    }
}
