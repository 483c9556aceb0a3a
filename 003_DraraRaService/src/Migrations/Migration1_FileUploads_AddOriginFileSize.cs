/*
 * FluentMigrator migration number 1: Up adds a nullable 64-bit OriginFileSize column to
 * FileUploads, and Down drops that column again.
 */
using FluentMigrator;

namespace DraraRa.Service.Migrations
{
    [Migration(1)]
    public class Migration1_FileUploads_AddOriginFileSize : Migration
    {
        public override void Up()
        {
            this.Alter.Table("FileUploads").AddColumn("OriginFileSize").AsInt64().Nullable();
        }

        public override void Down()
        {
            this.Delete.Column("OriginFileSize").FromTable("FileUploads");
        }
    }
}
