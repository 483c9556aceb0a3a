/*
 * Maps file names to server upload URLs per user in the SQLite ServerUploads table through Dapper,
 * opening a fresh connection for each call. GetUploadUrl looks up by file name alone, while update
 * and remove also need the user id to match. SaveUpload always inserts a new row with a random Id,
 * so saving the same file twice leaves two rows.
 */
using System;
using Dapper;
using System.Data.Common;
using System.Data.SQLite;
using DraraRa.Service.Helpers;

namespace DraraRa.Service.Services
{
    public class ServerUploadStoreService
    {

        private DbConnection GetConnection()
        {
            return new SQLiteConnection(SqliteHelper.GetConnectionString());
        }


        public string GetUploadUrl(string filename)
        {

            using var db = GetConnection();
            // ExecuteScalar returns the first column of the first matching row, or null when no
            // row matches; rows of every user are searched.
            return db.ExecuteScalar<string>(
            "select UploadUrl from ServerUploads where FileName = @filename",
            new { filename });
        }


        public void SaveUpload(string filename, string url, string userId)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            if (userId == null)
            {
                throw new ArgumentNullException(nameof(userId));
            }

            using var db = GetConnection();
            // No existence check is made before inserting; UpdateUpload is the call that changes a
            // URL already stored.
            db.Execute(
            @"insert into ServerUploads(Id, Filename, UploadUrl, UserId)
                  values (@Id, @filename, @url, @userId)",
            new { Id = Guid.NewGuid(), filename, url, userId });
        }


        public void UpdateUpload(string filename, string url, string userId)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            if (userId == null)
            {
                throw new ArgumentNullException(nameof(userId));
            }

            using var db = GetConnection();
            // When no row matches the file name and user, nothing changes and no row is inserted.
            db.Execute(
            @"update ServerUploads
                  set UploadUrl = @url
                  where Filename = @filename and UserId = @userId",
            new { filename, url, userId });
        }


        public void RemoveUpload(string url, string userId)
        {
            using var db = GetConnection();
            // Deletes every row of this user with that URL, whatever its file name.
            db.Execute(
                "delete from ServerUploads where UploadUrl = @url and UserId = @userId",
                new { url, userId }
                );
        }
    }
}
