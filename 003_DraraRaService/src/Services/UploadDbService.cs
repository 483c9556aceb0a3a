/*
 * Stores file upload progress in the SQLite FileUploads table through Dapper, opening a fresh
 * connection for each call. AddRecord inserts a row under a user id, and UpdateRecord later
 * overwrites its tracked columns by Id. Listing and removal are filtered by user, but
 * GetLatestUpload, GetRecord and UpdateRecord reach rows of any user. RemoveFinished prunes a
 * user's finished history down to the newest twenty.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model;
using DraraRa.Service.Model.FileUpload;
using Dapper;
using Dapper.FluentMap.Mapping;
using Microsoft.Extensions.Configuration;

namespace DraraRa.Service.Services
{
    public class UploadDbService
    {
        private readonly IConfiguration configuration;

        /// <summary>
        /// Each access builds a new connection, which every method opens and disposes itself.
        /// </summary>
        private DbConnection GetConnection => new SQLiteConnection(SqliteHelper.GetConnectionString());

        /// <summary>
        /// Maps the FileUpload properties onto FileUploads columns of the same names.
        /// </summary>
        internal class UploadMap : EntityMap<FileUpload>
        {
            public UploadMap()
            {
                Map(s => s.Id).ToColumn("Id");
                Map(s => s.FileName).ToColumn("FileName");
                Map(s => s.StartedOn).ToColumn("StartedOn");
                Map(s => s.CompletedOn).ToColumn("CompletedOn");
                Map(s => s.Status).ToColumn("Status");
                Map(s => s.Description).ToColumn("Description");
                Map(s => s.PercentDone).ToColumn("PercentDone");
                Map(s => s.FileSize).ToColumn("FileSize");
                Map(s => s.OriginFileSize).ToColumn("OriginFileSize");
            }
        }

        public UploadDbService(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public FileUpload GetLatestUpload()
        {
            using var db = GetConnection;
            db.Open();
            // Returns the row with the latest StartedOn across all users; with an empty table
            // FirstOrDefault yields null, and the ! only silences the compiler warning.
            return db.Query<FileUpload>("SELECT * FROM FileUploads ORDER BY StartedOn DESC LIMIT 1").FirstOrDefault()!;
        }

        public List<FileUpload> ListUploads(string userId)
        {
            using var db = GetConnection;
            db.Open();
            // Returns every upload of the user, whatever its status, in no specified order.
            return db.Query<FileUpload>("SELECT * FROM FileUploads WHERE UserId = @UserId",
                new { UserId = userId }).ToList();
        }

        public FileUpload GetRecord(Guid id)
        {
            using var db = GetConnection;
            db.Open();
            // Looks up by Id alone, without a user filter; null when no row matches.
            return db.Query<FileUpload>("SELECT * FROM FileUploads WHERE ID = @id",
                new { id }).FirstOrDefault()!;
        }

        public void UpdateRecord(FileUpload fileUpload)
        {
            using var db = GetConnection;
            db.Open();
            // Every tracked column is overwritten from the object, so a partial object writes
            // nulls. To change only PercentDone, load the full record with GetRecord first. UserId
            // is never changed.
            db.Execute(
                "UPDATE FileUploads SET " +
                " FileName=@FileName," +
                " StartedOn=@StartedOn," +
                " CompletedOn=@CompletedOn," +
                " Status=@Status," +
                " Description=@Description," +
                " PercentDone=@PercentDone," +
                " FileSize=@FileSize," +
                " OriginFileSize=@OriginFileSize" +
                " WHERE ID = @Id",
                new
                {
                    fileUpload.Id,
                    fileUpload.FileName,
                    fileUpload.StartedOn,
                    fileUpload.CompletedOn,
                    fileUpload.Status,
                    fileUpload.PercentDone,
                    fileUpload.FileSize,
                    fileUpload.Description,
                    fileUpload.OriginFileSize
                });
        }

        public void AddRecord(string userId, FileUpload fileUpload)
        {
            // A missing OriginFileSize defaults to FileSize, e.g. FileSize 1000 with no origin
            // size stores 1000 in both columns.
            if (!fileUpload.OriginFileSize.HasValue)
                fileUpload.OriginFileSize = fileUpload.FileSize;
            using var db = GetConnection;
            db.Open();
            db.Execute(
                "INSERT INTO FileUploads (Id, UserId, FileName, StartedOn, CompletedOn, Status, Description, PercentDone, FileSize, OriginFileSize) " +
                "VALUES (@Id, @UserId, @FileName, @StartedOn, @CompletedOn, @Status, @Description, @PercentDone, @FileSize, @OriginFileSize) ",
                new
                {
                    UserId = userId,
                    Id = fileUpload.Id,
                    fileUpload.FileName,
                    fileUpload.StartedOn,
                    fileUpload.CompletedOn,
                    fileUpload.Status,
                    fileUpload.Description,
                    fileUpload.PercentDone,
                    fileUpload.FileSize,
                    fileUpload.OriginFileSize,
            });
        }

        public void RemoveFinished(string userId)
        {
            using var db = GetConnection;
            db.Open();
            // In SQLite, LIMIT -1 OFFSET 20 selects every row after the first twenty, so only the
            // twenty most recent FINISHED rows by CompletedOn stay. With 25 finished rows the 5
            // oldest are deleted; rows with other statuses are not touched.
            db.Execute(@"DELETE FROM FileUploads WHERE Id IN(SELECT Id FROM FileUploads WHERE UserId = @userId AND Status = 'FINISHED' ORDER BY [CompletedOn] DESC LIMIT -1 OFFSET 20) ",
                new { userId });
        }

        public void Remove(string userId, Guid fileId)
        {
            using var db = GetConnection;
            db.Open();
            // Both Id and user must match, so another user's row with the same Id is left alone.
            db.Execute("DELETE FROM FileUploads WHERE Id = @fileId AND UserId = @userId",
                new { userId, fileId });
        }

        public void RemoveAll(string userId)
        {
            using var db = GetConnection;
            db.Open();

            // Deletes all of the user's uploads, including those still running or failed.
            db.Execute("DELETE FROM FileUploads WHERE UserId = @userId",
                new { userId });
        }
    }
}
