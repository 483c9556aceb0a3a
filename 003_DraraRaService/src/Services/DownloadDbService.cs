/*
 * Stores and reads per-user material download records and their tags in a local SQLite database
 * through Dapper. Every method builds a fresh connection from the shared connection string, opens
 * it, runs one SQL statement and disposes it, so no connection or transaction is shared between
 * calls. Nearly every query filters on the caller's user id, and the tag and folder queries also
 * filter on company. The nested EntityMap classes tell Dapper.FluentMap which columns fill the
 * MaterialRecord, Tag and Folder properties when query rows are turned into objects.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DraraRa.Service.Helpers;
using DraraRa.Service.Model.FileDownload;
using Dapper;
using Dapper.FluentMap;
using Dapper.FluentMap.Mapping;
using Microsoft.Extensions.Configuration;
using Serilog;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace DraraRa.Service.Services;

public class DownloadDbService
{
    private readonly IConfiguration configuration;

    /// <summary>
    /// Each read of this property creates a new, unopened SQLite connection, so callers must open
    /// it and own its disposal, as every method below does with a using block.
    /// </summary>
    private DbConnection GetConnection => new System.Data.SQLite.SQLiteConnection(SqliteHelper.GetConnectionString());

    public DownloadDbService(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Deletes only when both the tag id and the user id match, so a tag belonging to another user
    /// is left alone even if the id matches; no match deletes nothing and raises no error.
    /// </summary>
    public void RemoveTag(string userId, Guid tagId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            connection.Execute("DELETE FROM Tags WHERE Id = @tagId AND UserId = @userId",new {tagId= tagId,userId=userId});
        }
    }

    public void RemoveDownload(string userId, Guid materialId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            connection.Execute("DELETE FROM MaterialDownloads WHERE Id = @materialId AND UserId = @userId",new {materialId= materialId,userId=userId});
        }
    }

    /// <summary>
    /// The userId argument, not any value on the record, is written to the UserId column, so the
    /// same Tag object can be stored for different users.
    /// </summary>
    public void AddTag(string userId,Tag record) {
        using (var connection = GetConnection)
        {
            connection.Open();
            connection.Execute("INSERT INTO Tags(Id, UserId, MaterialId, Company, TagId, TagName) VALUES (@Id, @UserId, @MaterialId, @Company, @TagId, @TagName) ",new {Id = record.Id, UserId= userId, MaterialId = record.MaterialId, Company = record.Company, TagId=record.TagId,TagName=record.TagName});
        }
    }

    /// <summary>
    /// Properties are read straight from the record through an anonymous object whose names match
    /// the SQL parameters; UserId again comes from the argument.
    /// </summary>
    public void AddDownload(string userId,MaterialRecord record) {
        using (var connection = GetConnection)
        {
            connection.Open();
            connection.Execute("INSERT INTO MaterialDownloads (Id, UserId, Company, HeaderId, FolderId, FolderName, HeaderNumber, HeaderName, ModifiedDate, Status, BrowzwearCompatible, IsU3m) VALUES (@Id, @UserId, @Company, @HeaderId, @FolderId, @FolderName, @HeaderNumber, @HeaderName, @ModifiedDate, @Status, @BrowzwearCompatible, @IsU3m) ",new { record.Id, UserId=userId, record.Company, record.HeaderId, record.FolderId, record.FolderName, record.HeaderNumber, record.HeaderName, record.ModifiedDate, record.Status, record.BrowzwearCompatible, record.IsU3m });
        }
    }

    /// <summary>
    /// Deletes the row with this material's Id for this user, then inserts the record anew, so any
    /// existing row is replaced rather than duplicated; the two steps run on separate connections,
    /// one after the other.
    /// </summary>
    public void ReplaceDownload(MaterialRecord material, string userId)
    {
        RemoveDownload(userId,material.Id);
        AddDownload(userId,material);
    }

    public IEnumerable<Tag> GetTagsByMaterialId(Guid materialId, string userId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            // Dapper's Query buffers rows into a list by default, which is why the result can
            // still be enumerated after the using block has disposed the connection.
            return connection.Query<Tag>("SELECT * FROM Tags WHERE MaterialId = @materialId and UserId = @userId", new {materialId = materialId, userId = userId});
        }
    }

    public IEnumerable<Tag> GetTagsByName(string tagName, string company, string userId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            return connection.Query<Tag>("SELECT * FROM Tags WHERE TagName = @tagName and Company = @company and UserId = @userId", new {tagName = tagName, company = company, userId = userId});
        }
    }

    /// <summary>
    /// Returns null when the user has no row for this header; if several rows match, only the first
    /// one returned is used.
    /// </summary>
    public MaterialRecord GetMaterialRecordByHeaderId(string headerId, string userId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            //should never have more than one value returned since header should be unique
            return  connection.Query<MaterialRecord>("SELECT * FROM MaterialDownloads WHERE HeaderId = @headerId and UserId = @userId", new {headerId = headerId, userId = userId}).FirstOrDefault();
        }
    }

    /// <summary>
    /// Unlike the method above, this does not filter by user, so it returns the matching rows for
    /// every user.
    /// </summary>
    public IEnumerable<MaterialRecord> GetMaterialRecordsByHeaderId(string headerId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            return  connection.Query<MaterialRecord>("SELECT * FROM MaterialDownloads WHERE HeaderId = @headerId", new {headerId = headerId});
        }
    }

    public MaterialRecord GetMaterialRecordById(Guid id)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            //should never have more than one value returned since item should be fetched by the PK
            return  connection.Query<MaterialRecord>("SELECT * FROM MaterialDownloads WHERE Id = @id", new {id = id}).FirstOrDefault();
        }
    }
    /// <summary>
    /// Maps each MaterialRecord property to the column of the same name, with case-sensitive name
    /// matching as the second argument; UserId has no mapping.
    /// </summary>
    internal class DownloadMaterialMap : EntityMap<MaterialRecord>
    {
        public DownloadMaterialMap()
        {
            Map(s => s.Id).ToColumn("Id", true);
            Map(s => s.Company).ToColumn("Company", true);
            Map(s => s.HeaderId).ToColumn("HeaderId", true);
            Map(s => s.FolderId).ToColumn("FolderId", true);
            Map(s => s.FolderName).ToColumn("FolderName", true);
            Map(s => s.HeaderNumber).ToColumn("HeaderNumber", true);
            Map(s => s.HeaderName).ToColumn("HeaderName", true);
            Map(s => s.ModifiedDate).ToColumn("ModifiedDate", true);
            Map(s => s.Status).ToColumn("Status", true);
            Map(s => s.BrowzwearCompatible).ToColumn("BrowzwearCompatible", true);
            Map(s => s.IsU3m).ToColumn("IsU3m", true);
        }
    }

    internal class TagMap : EntityMap<Tag>
    {
        public TagMap()
        {
            Map(s => s.Id).ToColumn("Id", true);
            Map(s => s.MaterialId).ToColumn("MaterialId", true);
            Map(s => s.TagId).ToColumn("TagId", true);
            Map(s => s.TagName).ToColumn("TagName", true);
            Map(s => s.Company).ToColumn("Company", true);
        }
    }

    /// <summary>
    /// Folder is filled from the aliased columns of the folder-by-tag query, so a change to that
    /// query's column names must be matched here.
    /// </summary>
    internal class FolderMap : EntityMap<Folder>
    {
        public FolderMap()
        {
            Map(s => s.HeaderId).ToColumn("HeaderId", true);
            Map(s => s.FolderId).ToColumn("FolderId", true);
            Map(s => s.FolderName).ToColumn("FolderName", true);
        }
    }

    /// <summary>
    /// Returns each tag name once, and only for tags attached to a material download whose IsU3m
    /// flag is 1; both the tag and the material must belong to the given company.
    /// </summary>
    public IEnumerable<string> UniqueTags(string userId, string company)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            return connection.Query<string>("select distinct TagName from tags t inner join MaterialDownloads m on MaterialId = m.Id where t.UserId = @userId and t.Company = @company and m.Company = @company  and MaterialId is not null  and m.IsU3m = 1", new { userId = userId, company = company });
        }
    }

    public IEnumerable<Folder> GetFoldersByTagName(string userId, string company, string tagName)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            // m.HeaderId is aliased to HeaderId so the column name matches the Folder mapping.
            // Rows are ordered by FolderId and then FolderName, and a folder appears once per
            // tagged material in it.
            return connection.Query<Folder>("select FolderId, FolderName, m.HeaderId as HeaderId from tags t inner join MaterialDownloads m on MaterialId = m.Id where t.UserId = @userId and MaterialId is not null  and m.IsU3m = 1 and TagName = @tagName and m.Company = @company and t.Company = @company order by FolderId, FolderName", new {userId = userId, company=company, tagName = tagName });
        }
    }

    public IEnumerable<Tag> GetTags(string userId, string company)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            return connection.Query<Tag>("SELECT * FROM Tags WHERE UserId = @userId AND Company = @company", new { userId = userId, company = company });
        }
    }

    public IEnumerable<MaterialRecord> GetMaterialRecords(string userId)
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            return connection.Query<MaterialRecord>("SELECT * FROM MaterialDownloads WHERE UserId = @userId", new { userId = userId });
        }
    }

    /// <summary>
    /// Reads every 'currentUserId' value from the settings table. Any value that does not parse as
    /// a GUID becomes Guid.Empty, so callers can get Guid.Empty entries and should skip them. No
    /// matching row gives an empty sequence.
    /// </summary>
    public IEnumerable<Guid> GetLoggedInUsers()
    {
        using (var connection = GetConnection)
        {
            connection.Open();
            return connection
                .Query<string>("select  value from settings where key = 'currentUserId'")
                .Select(g => Guid.TryParse(g, out var id) ? id: Guid.Empty)
                ;
        }
    }
}
