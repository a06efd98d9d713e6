using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LorriNo.Sync.Client.Migrations
{
    /// <summary>
    /// The schema before blobtransfer-book-keeping, which adds the blob transfer jobs and files.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LorriNo.Sync.Client.Infrastructure.SyncContext))]
    [Migration("20260101000000_Initial")]
    public class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ErrorFiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConfigComputedId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FullPath = table.Column<string>(type: "TEXT", nullable: false),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    ModTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ErrorCode = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorText = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ErrorFiles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MaintenanceTopKeyExternalKeys",
                columns: table => new
                {
                    ExternalKey = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceTopKeyExternalKeys", x => x.ExternalKey);
                });

            migrationBuilder.CreateTable(
                name: "PendingMetadata",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaskId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Diff = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PendingMetadata", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RemoteDiff",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Index = table.Column<long>(type: "INTEGER", nullable: false),
                    TaskId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ParentPath = table.Column<string>(type: "TEXT", nullable: false),
                    ChangeType = table.Column<string>(type: "TEXT", nullable: false),
                    IsFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    FileModificationTimeUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FileKey = table.Column<string>(type: "TEXT", nullable: true),
                    BlobStoreFileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IsDownloaded = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemoteDiff", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RemoteDiffInformation",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaskId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    DestinationId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemoteDiffInformation", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TaskError",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConfigComputedId = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ErrorCode = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorText = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskError", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UploadRevisionInProgress",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaskId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadRevisionInProgress", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "BlobTransferState",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsStarted = table.Column<bool>(type: "INTEGER", nullable: false),
                    SyncFileId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlobTransferState", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RevertRemoteDiffs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaskId = table.Column<long>(type: "INTEGER", nullable: true),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    Diff = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RevertRemoteDiffs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SyncErrorReport",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaskId = table.Column<long>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IsFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    ChangeType = table.Column<int>(type: "INTEGER", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false),
                    FileErrorCode = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncErrorReport", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SyncFile",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IsFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    ChangedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    BlobStoreFileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaskId = table.Column<long>(type: "INTEGER", nullable: true),
                    Processed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CleanupProcessed = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncFile", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SyncFolder",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SyncTaskId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncFolder", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SyncFolder_SyncFolder_ParentId",
                        column: x => x.ParentId,
                        principalTable: "SyncFolder",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "SyncTask",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TaskType = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Unknown"),
                    TaskId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StateType = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrentRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    LatestUploadedRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    IsSyncState = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    RevisionStateType = table.Column<string>(type: "TEXT", nullable: false),
                    DestinationState = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Unknown"),
                    DestinationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrentVersionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Paused = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsScanningForMalware = table.Column<bool>(type: "INTEGER", nullable: false),
                    HasReconciledWithServer = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncTask", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SyncTask_SyncFolder_FolderId",
                        column: x => x.FolderId,
                        principalTable: "SyncFolder",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TransferDiffs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TaskId = table.Column<long>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    VersionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Diff = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransferDiffs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransferDiffs_SyncTask_TaskId",
                        column: x => x.TaskId,
                        principalTable: "SyncTask",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_BlobTransferState_SyncFileId",
                table: "BlobTransferState",
                column: "SyncFileId");

            migrationBuilder.CreateIndex(
                name: "IX_PendingMetadata_TaskId",
                table: "PendingMetadata",
                column: "TaskId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RevertRemoteDiffs_TaskId",
                table: "RevertRemoteDiffs",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncErrorReport_TaskId",
                table: "SyncErrorReport",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncFile_ParentId",
                table: "SyncFile",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncFile_TaskId",
                table: "SyncFile",
                column: "TaskId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncFolder_ParentId",
                table: "SyncFolder",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncFolder_SyncTaskId",
                table: "SyncFolder",
                column: "SyncTaskId");

            migrationBuilder.CreateIndex(
                name: "IX_SyncTask_FolderId",
                table: "SyncTask",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_TransferDiffs_TaskId",
                table: "TransferDiffs",
                column: "TaskId",
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "FK_BlobTransferState_SyncFile_SyncFileId",
                table: "BlobTransferState",
                column: "SyncFileId",
                principalTable: "SyncFile",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_RevertRemoteDiffs_SyncTask_TaskId",
                table: "RevertRemoteDiffs",
                column: "TaskId",
                principalTable: "SyncTask",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SyncErrorReport_SyncTask_TaskId",
                table: "SyncErrorReport",
                column: "TaskId",
                principalTable: "SyncTask",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SyncFile_SyncFolder_ParentId",
                table: "SyncFile",
                column: "ParentId",
                principalTable: "SyncFolder",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SyncFile_SyncTask_TaskId",
                table: "SyncFile",
                column: "TaskId",
                principalTable: "SyncTask",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SyncFolder_SyncTask_SyncTaskId",
                table: "SyncFolder",
                column: "SyncTaskId",
                principalTable: "SyncTask",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_SyncFolder_SyncTask_SyncTaskId",
                table: "SyncFolder");

            migrationBuilder.DropTable(
                name: "BlobTransferState");

            migrationBuilder.DropTable(
                name: "ErrorFiles");

            migrationBuilder.DropTable(
                name: "MaintenanceTopKeyExternalKeys");

            migrationBuilder.DropTable(
                name: "PendingMetadata");

            migrationBuilder.DropTable(
                name: "RemoteDiff");

            migrationBuilder.DropTable(
                name: "RemoteDiffInformation");

            migrationBuilder.DropTable(
                name: "RevertRemoteDiffs");

            migrationBuilder.DropTable(
                name: "SyncErrorReport");

            migrationBuilder.DropTable(
                name: "TaskError");

            migrationBuilder.DropTable(
                name: "TransferDiffs");

            migrationBuilder.DropTable(
                name: "UploadRevisionInProgress");

            migrationBuilder.DropTable(
                name: "SyncFile");

            migrationBuilder.DropTable(
                name: "SyncTask");

            migrationBuilder.DropTable(
                name: "SyncFolder");
        }
    }
}
