/*
 * Schema migration for FileTransferContext on SQLite that gives a MoveConfig an optional backup
 * destination. Up adds a UseBackup flag to MoveConfig and creates a BackupLocation table linked
 * one-to-one to a MoveConfig and optionally to a WindowsShareLocation. Down drops both again.
 * BuildTargetModel describes the whole entity model as it stands once Up has run, not just the
 * change; EF Core reads it as this migration's target model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LorriNo.Move.Client.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute binds the migration to FileTransferContext. The Migration ID decides
    /// the order among migrations and is the value written to the migrations history table once Up
    /// has been applied.
    /// </summary>
    [DbContext(typeof(FileTransferContext))]
    [Migration("20200227132227_AddBackupFolder")]
    public class AddBackupFolder : Migration
    {
        /// <summary>
        /// Adds the flag column before creating the new table, because BackupLocation's foreign key
        /// points at MoveConfig.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so a default is required for rows that already exist;
            // every existing MoveConfig starts with UseBackup = false.
            migrationBuilder.AddColumn<bool>(
                name: "UseBackup",
                table: "MoveConfig",
                nullable: false,
                defaultValue: false);

            // Only MoveConfigId is required. Location and WindowsShareLocationId may be null, so a
            // row can carry a plain path, a share reference, both or neither; Type is a bare int
            // column whose meaning lives in the model.
            migrationBuilder.CreateTable(
                name: "BackupLocation",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(nullable: false),
                    Location = table.Column<string>(nullable: true),
                    MoveConfigId = table.Column<int>(nullable: false),
                    WindowsShareLocationId = table.Column<int>(nullable: true)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id makes SQLite assign the key on
                    // insert, matching ValueGeneratedOnAdd in the target model below.
                    table.PrimaryKey("PK_BackupLocation", x => x.Id);
                    // With Cascade, deleting a MoveConfig row also deletes its BackupLocation row,
                    // so no backup row is left pointing at a missing config.
                    table.ForeignKey(
                        name: "FK_BackupLocation_MoveConfig_MoveConfigId",
                        column: x => x.MoveConfigId,
                        principalTable: "MoveConfig",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // With Restrict, a WindowsShareLocation that any BackupLocation still
                    // references cannot be deleted; the reference must be cleared or the backup
                    // row removed first.
                    table.ForeignKey(
                        name: "FK_BackupLocation_WindowsShareLocation_WindowsShareLocationId",
                        column: x => x.WindowsShareLocationId,
                        principalTable: "WindowsShareLocation",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The unique index allows at most one BackupLocation per MoveConfig. A second insert
            // with the same MoveConfigId fails, which enforces the one-to-one relationship
            // declared in the target model.
            migrationBuilder.CreateIndex(
                name: "IX_BackupLocation_MoveConfigId",
                table: "BackupLocation",
                column: "MoveConfigId",
                unique: true);

            // Non-unique, since many backup locations may share one WindowsShareLocation.
            migrationBuilder.CreateIndex(
                name: "IX_BackupLocation_WindowsShareLocationId",
                table: "BackupLocation",
                column: "WindowsShareLocationId");
        }

        /// <summary>
        /// Reverses Up in the opposite order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table goes first, which removes its foreign key to MoveConfig before MoveConfig
            // itself is altered.
            migrationBuilder.DropTable(
                name: "BackupLocation");

            migrationBuilder.DropColumn(
                name: "UseBackup",
                table: "MoveConfig");
        }

        /// <summary>
        /// Every entity is named by its full type name as a string, so the model description does
        /// not depend on the current CLR classes. The first block of Entity calls lists keys,
        /// columns, indexes and table names; the second block adds relationships.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "2.2.1-servicing-10028");

            modelBuilder.Entity("LorriNo.Move.Client.Models.Acknowledge", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ErrorText");

                    b.Property<int>("OnServerStatus");

                    b.Property<Guid>("PackageId");

                    b.Property<bool>("Success");

                    b.HasKey("Id");

                    b.ToTable("Acknowledges");
                });

            // Matches the columns and indexes that Up creates. ToTable must give the same name as
            // CreateTable, otherwise the model and the schema disagree.
            modelBuilder.Entity("LorriNo.Move.Client.Models.BackupLocation", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Location");

                    b.Property<int>("MoveConfigId");

                    b.Property<int>("Type");

                    b.Property<int?>("WindowsShareLocationId");

                    b.HasKey("Id");

                    // Same unique index as in Up; it lets the relationship below be configured as
                    // WithOne.
                    b.HasIndex("MoveConfigId")
                        .IsUnique();

                    b.HasIndex("WindowsShareLocationId");

                    b.ToTable("BackupLocation");
                });

            // Both foreign keys to Package are nullable, so a file row may belong to a package, be
            // listed as an error of one, or neither.
            modelBuilder.Entity("LorriNo.Move.Client.Models.DuaFile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("ErrorInPackageId");

                    b.Property<string>("Filename");

                    b.Property<string>("Hash");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<int?>("PartOfPackageId");

                    b.Property<string>("Path");

                    b.Property<long>("Size");

                    b.HasKey("Id");

                    b.HasIndex("ErrorInPackageId");

                    b.HasIndex("PartOfPackageId");

                    b.ToTable("DuaFile");
                });

            // MoveConfig's own WindowsShareLocationId is separate from the one on BackupLocation,
            // so the source location and the backup target can point at different shares.
            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveConfig", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("BufferSize");

                    b.Property<int>("FileExistsAction");

                    b.Property<Guid>("Guid");

                    b.Property<int>("HeartbeatFrequency");

                    b.Property<bool>("IsSource");

                    b.Property<string>("Location");

                    b.Property<string>("Name");

                    b.Property<int>("SourceLocationType");

                    b.Property<string>("Type");

                    // Added by Up above; its absence in the model would make the next migration
                    // try to add the column again.
                    b.Property<bool>("UseBackup");

                    b.Property<int?>("WindowsShareLocationId");

                    b.HasKey("Id");

                    b.HasIndex("WindowsShareLocationId");

                    b.ToTable("MoveConfig");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveTask", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("FolderPath");

                    b.Property<int?>("MoveConfigId");

                    b.Property<int?>("PackageId");

                    b.HasKey("Id");

                    b.HasIndex("MoveConfigId");

                    b.HasIndex("PackageId");

                    b.ToTable("MoveTasks");
                });

            // AcknowledgedId is optional, so a package can exist before any Acknowledge row is
            // linked to it.
            modelBuilder.Entity("LorriNo.Move.Client.Models.Package", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("AcknowledgedId");

                    b.Property<Guid>("LorriNoId");

                    b.Property<bool>("FinishedDownloading");

                    b.Property<bool>("FinishedUploadingMetadata");

                    b.Property<Guid>("Guid");

                    b.Property<DateTime>("Timestamp");

                    b.HasKey("Id");

                    b.HasIndex("AcknowledgedId");

                    b.ToTable("Packages");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.Provider", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("ProviderId");

                    b.Property<int?>("TransferRulesId");

                    b.HasKey("Id");

                    b.HasIndex("TransferRulesId");

                    b.ToTable("Provider");
                });

            // The unique index on MoveConfigId gives each MoveConfig at most one TransferRules
            // row, mirroring BackupLocation.
            modelBuilder.Entity("LorriNo.Move.Client.Models.TransferRules", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("BlockOnNoProviders");

                    b.Property<bool>("BlockOnUnknownProvider");

                    b.Property<bool>("EnableProviders");

                    b.Property<int>("MoveConfigId");

                    b.HasKey("Id");

                    b.HasIndex("MoveConfigId")
                        .IsUnique();

                    b.ToTable("TransferRules");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.WindowsShareCredentials", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Domain");

                    b.Property<string>("Password");

                    b.Property<string>("Username");

                    b.HasKey("Id");

                    b.ToTable("WindowsShareCredentials");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.WindowsShareLocation", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("CredentialsId");

                    b.Property<string>("Path");

                    b.Property<string>("ServerAddress");

                    b.Property<string>("ShareName");

                    b.Property<bool>("SpecifyCredentials");

                    b.HasKey("Id");

                    b.HasIndex("CredentialsId");

                    b.ToTable("WindowsShareLocation");
                });

            // One-to-one: MoveConfig exposes a BackupLocation navigation and BackupLocation holds
            // the foreign key, with Cascade matching the constraint in Up.
            modelBuilder.Entity("LorriNo.Move.Client.Models.BackupLocation", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithOne("BackupLocation")
                        .HasForeignKey("LorriNo.Move.Client.Models.BackupLocation", "MoveConfigId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // WithMany without a collection name means WindowsShareLocation has no
                    // navigation back to backup locations. No OnDelete is set, so EF Core uses its
                    // default for an optional relationship, which the table creation above writes
                    // as Restrict.
                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareLocation", "WindowsShareLocation")
                        .WithMany()
                        .HasForeignKey("WindowsShareLocationId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.DuaFile", b =>
                {
                    // Two separate relationships to the same Package entity, told apart by
                    // navigation pairs: ErrorInPackage fills ErrorFiles and PartOfPackage fills
                    // Files.
                    b.HasOne("LorriNo.Move.Client.Models.Package", "ErrorInPackage")
                        .WithMany("ErrorFiles")
                        .HasForeignKey("ErrorInPackageId");

                    b.HasOne("LorriNo.Move.Client.Models.Package", "PartOfPackage")
                        .WithMany("Files")
                        .HasForeignKey("PartOfPackageId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveConfig", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareLocation", "WindowsShareLocation")
                        .WithMany()
                        .HasForeignKey("WindowsShareLocationId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveTask", b =>
                {
                    // Both keys are nullable and neither has a collection on the principal side,
                    // so a MoveTask can exist without a config or package.
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithMany()
                        .HasForeignKey("MoveConfigId");

                    b.HasOne("LorriNo.Move.Client.Models.Package", "Package")
                        .WithMany()
                        .HasForeignKey("PackageId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.Package", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.Acknowledge", "Acknowledged")
                        .WithMany()
                        .HasForeignKey("AcknowledgedId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.Provider", b =>
                {
                    // HasOne with no navigation name means Provider has no property pointing back
                    // to its TransferRules; only TransferRules.Providers and the TransferRulesId
                    // column link them.
                    b.HasOne("LorriNo.Move.Client.Models.TransferRules")
                        .WithMany("Providers")
                        .HasForeignKey("TransferRulesId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.TransferRules", b =>
                {
                    // Cascade here means deleting a MoveConfig removes its TransferRules row as
                    // well, just like its BackupLocation.
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithOne("TransferRules")
                        .HasForeignKey("LorriNo.Move.Client.Models.TransferRules", "MoveConfigId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.WindowsShareLocation", b =>
                {
                    // Credentials are optional and may be shared by several share locations, since
                    // WithMany carries no inverse collection.
                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareCredentials", "Credentials")
                        .WithMany()
                        .HasForeignKey("CredentialsId");
                });
#pragma warning restore 612, 618
        }
    }
}
