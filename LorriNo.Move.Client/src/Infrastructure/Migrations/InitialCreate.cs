using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LorriNo.Move.Client.Infrastructure.Migrations
{
    /// <summary>
    /// The schema the later migrations start from: configurations, tasks, packages, their files
    /// and acknowledgements, transfer rules and shares. Those migrations add to these tables.
    /// </summary>
    [DbContext(typeof(FileTransferContext))]
    [Migration("20200101000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Acknowledges",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OnServerStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PackageId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Success = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErrorText = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Acknowledges", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WindowsShareCredentials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    Domain = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WindowsShareCredentials", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Packages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Guid = table.Column<byte[]>(type: "BLOB", nullable: false),
                    LorriNoId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinishedUploadingMetadata = table.Column<bool>(type: "INTEGER", nullable: false),
                    AcknowledgedId = table.Column<int>(type: "INTEGER", nullable: true),
                    FinishedDownloading = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Packages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Packages_Acknowledges_AcknowledgedId",
                        column: x => x.AcknowledgedId,
                        principalTable: "Acknowledges",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "WindowsShareLocation",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ServerAddress = table.Column<string>(type: "TEXT", nullable: true),
                    ShareName = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    SpecifyCredentials = table.Column<bool>(type: "INTEGER", nullable: false),
                    CredentialsId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WindowsShareLocation", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WindowsShareLocation_WindowsShareCredentials_CredentialsId",
                        column: x => x.CredentialsId,
                        principalTable: "WindowsShareCredentials",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "DuaFile",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    Filename = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    ModificationTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PartOfPackageId = table.Column<int>(type: "INTEGER", nullable: true),
                    ErrorInPackageId = table.Column<int>(type: "INTEGER", nullable: true),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DuaFile", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DuaFile_Packages_ErrorInPackageId",
                        column: x => x.ErrorInPackageId,
                        principalTable: "Packages",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DuaFile_Packages_PartOfPackageId",
                        column: x => x.PartOfPackageId,
                        principalTable: "Packages",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "MoveConfig",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Guid = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    SourceLocationType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSource = table.Column<bool>(type: "INTEGER", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    HeartbeatFrequency = table.Column<int>(type: "INTEGER", nullable: false),
                    FileExistsAction = table.Column<int>(type: "INTEGER", nullable: false),
                    BufferSize = table.Column<int>(type: "INTEGER", nullable: false),
                    WindowsShareLocationId = table.Column<int>(type: "INTEGER", nullable: true),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MoveConfig", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MoveConfig_WindowsShareLocation_WindowsShareLocationId",
                        column: x => x.WindowsShareLocationId,
                        principalTable: "WindowsShareLocation",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "MoveTasks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MoveConfigId = table.Column<int>(type: "INTEGER", nullable: true),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    PackageId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MoveTasks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MoveTasks_MoveConfig_MoveConfigId",
                        column: x => x.MoveConfigId,
                        principalTable: "MoveConfig",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_MoveTasks_Packages_PackageId",
                        column: x => x.PackageId,
                        principalTable: "Packages",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TransferRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EnableProviders = table.Column<bool>(type: "INTEGER", nullable: false),
                    BlockOnNoProviders = table.Column<bool>(type: "INTEGER", nullable: false),
                    BlockOnUnknownProvider = table.Column<bool>(type: "INTEGER", nullable: false),
                    MoveConfigId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransferRules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransferRules_MoveConfig_MoveConfigId",
                        column: x => x.MoveConfigId,
                        principalTable: "MoveConfig",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Provider",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProviderId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    TransferRulesId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Provider", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Provider_TransferRules_TransferRulesId",
                        column: x => x.TransferRulesId,
                        principalTable: "TransferRules",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_DuaFile_ErrorInPackageId",
                table: "DuaFile",
                column: "ErrorInPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_DuaFile_PartOfPackageId",
                table: "DuaFile",
                column: "PartOfPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_MoveConfig_WindowsShareLocationId",
                table: "MoveConfig",
                column: "WindowsShareLocationId");

            migrationBuilder.CreateIndex(
                name: "IX_MoveTasks_MoveConfigId",
                table: "MoveTasks",
                column: "MoveConfigId");

            migrationBuilder.CreateIndex(
                name: "IX_MoveTasks_PackageId",
                table: "MoveTasks",
                column: "PackageId");

            migrationBuilder.CreateIndex(
                name: "IX_Packages_AcknowledgedId",
                table: "Packages",
                column: "AcknowledgedId");

            migrationBuilder.CreateIndex(
                name: "IX_Provider_TransferRulesId",
                table: "Provider",
                column: "TransferRulesId");

            migrationBuilder.CreateIndex(
                name: "IX_TransferRules_MoveConfigId",
                table: "TransferRules",
                column: "MoveConfigId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WindowsShareLocation_CredentialsId",
                table: "WindowsShareLocation",
                column: "CredentialsId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DuaFile");

            migrationBuilder.DropTable(
                name: "MoveTasks");

            migrationBuilder.DropTable(
                name: "Provider");

            migrationBuilder.DropTable(
                name: "Packages");

            migrationBuilder.DropTable(
                name: "TransferRules");

            migrationBuilder.DropTable(
                name: "Acknowledges");

            migrationBuilder.DropTable(
                name: "MoveConfig");

            migrationBuilder.DropTable(
                name: "WindowsShareLocation");

            migrationBuilder.DropTable(
                name: "WindowsShareCredentials");
        }
    }
}
