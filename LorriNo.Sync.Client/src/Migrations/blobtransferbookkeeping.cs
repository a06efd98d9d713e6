/*
 * Adds two tables to the client's sync database: a job row per transfer task that holds a revision
 * number, and one file row per blob transfer, tied to its job by a cascading foreign key. Up
 * creates the referenced table before the one that points at it, then indexes the pointing column;
 * Down removes both in the reverse order. BuildTargetModel describes the whole entity model as it
 * stands once this step is applied, including entities whose tables this step neither creates nor
 * changes. Column types use SQLite's type names, so Guid and DateTime values are stored as TEXT
 * and bool and long values as INTEGER.
 */
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace LorriNo.Sync.Client.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LorriNo.Sync.Client.Infrastructure.SyncContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260415122858_blobtransfer-book-keeping")]
    public class blobtransferbookkeeping : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The job table is keyed on TaskId alone, so there is at most one job row per task
            // Guid. It declares no foreign key to any other table, so nothing in the schema ties a
            // job's TaskId to rows elsewhere.
            migrationBuilder.CreateTable(
                name: "BlobTransferJob",
                columns: table => new
                {
                    TaskId = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Inserting a second job with an existing TaskId fails on this key instead of
                    // creating a duplicate job.
                    table.PrimaryKey("PK_BlobTransferJob", x => x.TaskId);
                });

            // BlobStoreFileId and Hash are nullable, so a file row can be inserted before either
            // value is known. TaskId and LastModificationTimeUtc are NOT NULL, so every file row
            // needs a job and a timestamp.
            migrationBuilder.CreateTable(
                name: "BlobTransferFile",
                columns: table => new
                {
                    Id = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    BlobStoreFileId = table.Column<System.Guid>(type: "TEXT", nullable: true),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    TaskId = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    LastModificationTimeUtc = table.Column<System.DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Each transfer file has its own Guid key, so one job can own many file rows,
                    // and the same Hash may appear in more than one of them.
                    table.PrimaryKey("PK_BlobTransferFile", x => x.Id);
                    // A file row's TaskId must name an existing job row. With Cascade, deleting a
                    // job in the database also deletes all of its file rows, with no separate
                    // delete needed.
                    table.ForeignKey(
                        name: "FK_BlobTransferFile_BlobTransferJob_TaskId",
                        column: x => x.TaskId,
                        principalTable: "BlobTransferJob",
                        principalColumn: "TaskId",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                });

            // The index is not unique, so many files per job are allowed; it serves lookups of a
            // job's files and the cascade delete, which both filter on TaskId.
            migrationBuilder.CreateIndex(
                name: "IX_BlobTransferFile_TaskId",
                table: "BlobTransferFile",
                column: "TaskId");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The file table goes first because its foreign key references the job table; dropping
            // the job table while file rows still point at it would run into that constraint.
            migrationBuilder.DropTable(
                name: "BlobTransferFile");

            // Dropping the job table last leaves the database without either table, matching the
            // state before Up ran.
            migrationBuilder.DropTable(
                name: "BlobTransferJob");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records the EF Core version the model was built with; it changes
            // nothing in the database schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.8");

            // These property entries match the columns Up creates for the file table, listed in
            // name order; the actual column order comes from Up, not from this list.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferFile", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key means EF assigns a new Guid when a file
                    // entity is added with an empty Id.
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BlobStoreFileId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Hash")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("LastModificationTimeUtc")
                        .HasColumnType("TEXT");

                    // A non-nullable Guid makes TaskId required here; the relationship that uses
                    // it as a foreign key is declared further down with the other relationships.
                    b.Property<System.Guid>("TaskId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TaskId");

                    // Passing a null schema maps the entity to the plain table name with no schema
                    // prefix.
                    b.ToTable("BlobTransferFile", (string)null);
                });

            // The job entity's key is TaskId, so a job added with an empty Guid gets a fresh one
            // from EF; to reuse a known task Guid the caller must set it before adding.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferJob", b =>
                {
                    b.Property<System.Guid>("TaskId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Revision is a required 64-bit integer; the model sets no default value for
                    // it, so it is written as whatever the entity holds.
                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    b.HasKey("TaskId");

                    b.ToTable("BlobTransferJob", (string)null);
                });

            // Up creates no table for BlobTransferState, so this migration leaves that table as it
            // is; the entry only keeps the model complete.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferState", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // IsStarted is a bool stored as INTEGER, so it reads back as 0 or 1 in raw
                    // SQL.
                    b.Property<bool>("IsStarted")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SyncFileId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The index on SyncFileId backs the required relationship from transfer states
                    // to sync files that is declared further down.
                    b.HasIndex("SyncFileId");

                    b.ToTable("BlobTransferState", (string)null);
                });

            // ErrorFile maps to "ErrorFiles" through ToTable without a schema argument, unlike
            // most entities here, which pass a null schema.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.ErrorFile", b =>
                {
                    // An int key with ValueGeneratedOnAdd and INTEGER type lets the database
                    // assign the value on insert, so new rows should leave Id at 0.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ConfigComputedId")
                        .HasColumnType("TEXT");

                    b.Property<int>("ErrorCode")
                        .HasColumnType("INTEGER");

                    // IsRequired makes ErrorText a NOT NULL column; inserting a null string fails.
                    b.Property<string>("ErrorText")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FullPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ModTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ErrorFiles");
                });

            // This entity has only its key column; each row records one external key Guid, and the
            // primary key rejects duplicates.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.MaintenanceTopKeyExternalKey", b =>
                {
                    b.Property<System.Guid>("ExternalKey")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.HasKey("ExternalKey");

                    b.ToTable("MaintenanceTopKeyExternalKeys");
                });

            // RemoteDiff carries a Guid TaskId with no relationship declared, so the model does
            // not check it against any other table.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.RemoteDiff", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BlobStoreFileId")
                        .HasColumnType("TEXT");

                    // ChangeType is stored as TEXT and is required here, while SyncErrorReport
                    // stores its ChangeType as INTEGER; the two columns are not interchangeable in
                    // raw SQL.
                    b.Property<string>("ChangeType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FileKey")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("FileModificationTimeUtc")
                        .HasColumnType("TEXT");

                    b.Property<long>("FileSize")
                        .HasColumnType("INTEGER");

                    // Index is a plain 64-bit column with no database index or uniqueness defined
                    // on it.
                    b.Property<long>("Index")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDownloaded")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFolder")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TaskId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("RemoteDiff", (string)null);
                });

            // RemoteDiffInformation pairs a destination Guid with a revision per task Guid; the
            // model declares no relationships or indexes for it.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.RemoteDiffInformation", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("DestinationId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TaskId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("RemoteDiffInformation", (string)null);
                });

            // The entity is named RevisionStateDiff but its table is "RevertRemoteDiffs", so
            // hand-written SQL must use the table name.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.RevisionStateDiff", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Diff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    // This TaskId is a long, unlike the Guid TaskIds above; it is the foreign key
                    // to SyncTask's long Id, declared further down.
                    b.Property<long>("TaskId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TaskId");

                    b.ToTable("RevertRemoteDiffs");
                });

            // SyncErrorReport's long TaskId is a required foreign key to SyncTask, and Details,
            // Name and Path are all NOT NULL.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncErrorReport", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("ChangeType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Details")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FileErrorCode")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFolder")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaskId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TaskId");

                    b.ToTable("SyncErrorReport", (string)null);
                });

            // SyncFile belongs to one SyncTask through its long TaskId and may sit under a
            // SyncFolder through ParentId; both columns are indexed.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncFile", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BlobStoreFileId")
                        .HasColumnType("TEXT");

                    // ChangedAt is a DateTimeOffset stored as TEXT, while other timestamps in this
                    // model are DateTime values.
                    b.Property<System.DateTimeOffset>("ChangedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("CleanupProcessed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Hash")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsFolder")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ParentId is nullable, so a file may have no parent folder; the relationship
                    // for it is optional.
                    b.Property<System.Guid?>("ParentId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Processed")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaskId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ParentId");

                    b.HasIndex("TaskId");

                    b.ToTable("SyncFile", (string)null);
                });

            // SyncFolder refers to itself through ParentId to form a tree; the root folder has a
            // null ParentId.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncFolder", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ParentId")
                        .HasColumnType("TEXT");

                    // SyncTaskId is a nullable long, so a folder may exist without belonging to a
                    // task.
                    b.Property<long?>("SyncTaskId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ParentId");

                    b.HasIndex("SyncTaskId");

                    b.ToTable("SyncFolder", (string)null);
                });

            // SyncTask is the only entity here with a long key; that key is what the long TaskId
            // and SyncTaskId columns on other entities refer to.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("CurrentRevision")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("CurrentVersionId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("DestinationId")
                        .HasColumnType("TEXT");

                    // With a database default and ValueGeneratedOnAdd, EF leaves this column out
                    // of the INSERT when the property holds its CLR default; for example, a new
                    // task whose DestinationState is null is stored as "Idle".
                    b.Property<string>("DestinationState")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Idle");

                    // FolderId is the required foreign key to the task's root folder, set up by
                    // the Root relationship further down.
                    b.Property<System.Guid>("FolderId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsScanningForMalware")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSyncState")
                        .HasColumnType("INTEGER");

                    b.Property<long>("LatestUploadedRevision")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Paused")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RevisionStateType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("StateType")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TaskId")
                        .HasColumnType("TEXT");

                    // TaskType works the same way as DestinationState: a task inserted with a null
                    // TaskType is stored as "Unknown".
                    b.Property<string>("TaskType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Unknown");

                    b.HasKey("Id");

                    b.HasIndex("FolderId");

                    b.ToTable("SyncTask", (string)null);
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.TaskError", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // TaskError stores ConfigComputedId as a required BLOB byte array, whereas
                    // ErrorFile stores a column of the same name as a Guid in TEXT.
                    b.Property<byte[]>("ConfigComputedId")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<int>("ErrorCode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ErrorText")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TaskError", (string)null);
                });

            // UploadRevisionInProgress holds only an Id and a task Guid, with no relationship or
            // index declared.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.UploadRevisionInProgress", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TaskId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("UploadRevisionInProgress", (string)null);
                });

            // Relationships are declared after all entity properties. The file side has no
            // navigation (null), and the job exposes the collection "Files"; Cascade and
            // IsRequired match the foreign key that Up creates.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferFile", b =>
                {
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferJob", null)
                        .WithMany("Files")
                        .HasForeignKey("TaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferState", b =>
                {
                    // ClientCascade makes EF delete tracked BlobTransferState entities when their
                    // SyncFile is deleted, but the database constraint does not cascade, so states
                    // that are not loaded into the context are not removed by EF.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncFile", "SyncFile")
                        .WithMany("BlobTransferStates")
                        .HasForeignKey("SyncFileId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("SyncFile");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.RevisionStateDiff", b =>
                {
                    // WithMany() without a name means SyncTask has no collection of these diffs;
                    // deleting a task cascades to its diffs in the database.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", "Task")
                        .WithMany()
                        .HasForeignKey("TaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Task");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncErrorReport", b =>
                {
                    // ErrorReports are removed with their task only when tracked by the context,
                    // because ClientCascade does not make the database constraint cascade.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", "Task")
                        .WithMany("ErrorReports")
                        .HasForeignKey("TaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Task");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncFile", b =>
                {
                    // No OnDelete is set on this optional relationship, so EF's default applies:
                    // deleting a folder sets ParentId to null on tracked files rather than
                    // deleting them.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncFolder", "Parent")
                        .WithMany("Files")
                        .HasForeignKey("ParentId");

                    // Files are required to belong to a task, and deleting the task deletes its
                    // file rows in the database.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", "Task")
                        .WithMany("Files")
                        .HasForeignKey("TaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Parent");

                    b.Navigation("Task");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncFolder", b =>
                {
                    // Parent and Folders form the folder tree; like files, child folders are not
                    // deleted with their parent under the default optional behaviour.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncFolder", "Parent")
                        .WithMany("Folders")
                        .HasForeignKey("ParentId");

                    // Optional link from a folder to the task it belongs to; the task exposes
                    // these folders as "Folders".
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", "SyncTask")
                        .WithMany("Folders")
                        .HasForeignKey("SyncTaskId");

                    b.Navigation("Parent");

                    b.Navigation("SyncTask");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", b =>
                {
                    // Every task needs a root folder, and deleting that root SyncFolder cascades
                    // to the task that points at it; SyncFolder exposes no collection for this
                    // link.
                    b.HasOne("LorriNo.Sync.Client.Infrastructure.Model.SyncFolder", "Root")
                        .WithMany()
                        .HasForeignKey("FolderId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Root");
                });

            // These trailing blocks register the collection navigations on the principal side so
            // that EF keeps both ends of each relationship in sync.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.BlobTransferJob", b =>
                {
                    b.Navigation("Files");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncFile", b =>
                {
                    b.Navigation("BlobTransferStates");
                });

            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncFolder", b =>
                {
                    b.Navigation("Files");

                    b.Navigation("Folders");
                });

            // SyncTask exposes ErrorReports, Files and Folders; RevisionStateDiff and the Root
            // link have no collection on this side.
            modelBuilder.Entity("LorriNo.Sync.Client.Infrastructure.Model.SyncTask", b =>
                {
                    b.Navigation("ErrorReports");

                    b.Navigation("Files");

                    b.Navigation("Folders");
                });
#pragma warning restore 612, 618
        }
    }
}
