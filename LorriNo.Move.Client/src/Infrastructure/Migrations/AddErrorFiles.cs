/*
 * Creates two standalone tables for recording failures: one row per failing file, with its path,
 * size, modification time and error code and text, and one row per task error keyed by a config
 * Guid. Up creates both tables and Down drops both, so Down exactly reverses Up. Neither table has
 * foreign keys or indexes, so the order of creation and dropping does not matter.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace LorriNo.Move.Client.Infrastructure.Migrations
{
    public partial class AddErrorFiles : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id autoincrements under SQLite, and only the string columns accept null.
            migrationBuilder.CreateTable(
                name: "ErrorFiles",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConfigComputedId = table.Column<System.Guid>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    Path = table.Column<string>(nullable: true),
                    Size = table.Column<long>(nullable: false),
                    ModTime = table.Column<System.DateTime>(nullable: false),
                    Error = table.Column<bool>(nullable: false),
                    ErrorCode = table.Column<int>(nullable: false),
                    ErrorText = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ErrorFiles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TaskErrors",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConfigComputedId = table.Column<System.Guid>(nullable: false),
                    ErrorCode = table.Column<int>(nullable: false),
                    ErrorText = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskErrors", x => x.Id);
                });
        }

        /// <summary>
        /// Dropping deletes every stored error row, and no other table references these tables, so
        /// no constraint blocks either drop.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ErrorFiles");

            migrationBuilder.DropTable(
                name: "TaskErrors");
        }
    }
}
