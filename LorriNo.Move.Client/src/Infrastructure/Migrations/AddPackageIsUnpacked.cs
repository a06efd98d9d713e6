/*
 * Defines the schema migration that adds a required boolean IsUnpacked column to the DuaFile table
 * and removes it again on rollback. The migrations runner calls Up to apply the change and Down to
 * reverse it, so the two must stay exact mirrors. BuildTargetModel records the whole entity model
 * as it stands once this migration is applied. EF Core compares that model against the next
 * snapshot when it generates later migrations. None of the methods touch row data beyond the
 * default value that Up gives existing rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace LorriNo.Move.Client.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to FileTransferContext, and EF orders migrations
    /// by the id string in the Migration attribute, so that id must not be changed once it has been
    /// applied anywhere.
    /// </summary>
    [DbContext(typeof(FileTransferContext))]
    [Migration("20201217125151_AddPackageIsUnpacked")]
    public class AddPackageIsUnpacked : Migration
    {
        /// <summary>
        /// Existing DuaFile rows need a value when a NOT NULL column is added, so defaultValue
        /// false marks every file already stored as not unpacked.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
               name: "IsUnpacked",
               table: "DuaFile",
               nullable: false,
               defaultValue: false);
        }

        /// <summary>
        /// Dropping the column discards any recorded IsUnpacked values, and running Up again resets
        /// every row to false rather than restoring them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
               name: "IsUnpacked",
               table: "DuaFile");
        }

        /// <summary>
        /// Entities and properties are named by strings, not CLR types, so this snapshot stays
        /// valid even if the model classes change later. Editing it alters what EF believes the
        /// schema to be, not the database itself.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.1-servicing-10028");

            // PackageId here is a plain Guid column with no relationship configured, while Package
            // points to Acknowledge through its own AcknowledgedId instead.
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

            // The unique index on MoveConfigId is what holds the one-to-one link to MoveConfig
            // that is configured further down.
            modelBuilder.Entity("LorriNo.Move.Client.Models.BackupLocation", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Location");

                    b.Property<int>("MoveConfigId");

                    b.Property<int>("Type");

                    b.Property<int?>("WindowsShareLocationId");

                    b.HasKey("Id");

                    b.HasIndex("MoveConfigId")
                        .IsUnique();

                    b.HasIndex("WindowsShareLocationId");

                    b.ToTable("BackupLocation");
                });

            // IsUnpacked appears here so that the snapshot matches the column added in Up. Both
            // nullable package ids back separate relationships to Package.
            modelBuilder.Entity("LorriNo.Move.Client.Models.DuaFile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("ErrorInPackageId");

                    b.Property<string>("Filename");

                    b.Property<string>("Hash");

                    // A non-nullable bool in the model matches the nullable: false column created
                    // in Up, so the two must change together.
                    b.Property<bool>("IsUnpacked");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<int?>("PartOfPackageId");

                    b.Property<string>("Path");

                    b.Property<long>("Size");

                    b.HasKey("Id");

                    b.HasIndex("ErrorInPackageId");

                    b.HasIndex("PartOfPackageId");

                    b.ToTable("DuaFile");
                });

            // ErrorFile has no relationships configured, so it is unrelated to the ErrorFiles
            // navigation that Package exposes over DuaFile.
            modelBuilder.Entity("LorriNo.Move.Client.Models.ErrorFile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("ConfigComputedId");

                    b.Property<bool>("Error");

                    b.Property<int>("ErrorCode");

                    b.Property<string>("ErrorText");

                    b.Property<DateTime>("ModTime");

                    b.Property<string>("Name");

                    b.Property<string>("Path");

                    b.Property<long>("Size");

                    b.HasKey("Id");

                    b.ToTable("ErrorFiles");
                });

            // MoveConfig is the principal for the one-to-one BackupLocation and TransferRules
            // entities and for MoveTask.
            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveConfig", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("BufferSize");

                    // The Disabled property is stored in a column named IsDisabled, so raw SQL
                    // must use the column name, not the property name.
                    b.Property<bool>("Disabled")
                        .HasColumnName("IsDisabled");

                    b.Property<int>("FileExistsAction");

                    b.Property<Guid>("Guid");

                    b.Property<int>("HeartbeatFrequency");

                    b.Property<bool>("IsSource");

                    b.Property<string>("Location");

                    b.Property<string>("Name");

                    b.Property<int>("SourceLocationType");

                    b.Property<string>("Type");

                    b.Property<bool>("UseBackup");

                    b.Property<int?>("WindowsShareLocationId");

                    b.HasKey("Id");

                    b.HasIndex("WindowsShareLocationId");

                    b.ToTable("MoveConfig");
                });

            // Both foreign keys are nullable, so a MoveTask row can exist with no config, no
            // package, or neither.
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

            // AcknowledgedId is nullable, so a package has no acknowledgement until one is linked.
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

            // TransferRulesId is nullable, and Provider has no navigation back to TransferRules;
            // only the Providers collection on TransferRules reaches it.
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

            modelBuilder.Entity("LorriNo.Move.Client.Models.TaskError", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("ConfigComputedId");

                    b.Property<int>("ErrorCode");

                    b.Property<string>("ErrorText");

                    b.HasKey("Id");

                    b.ToTable("TaskErrors");
                });

            // As with BackupLocation, the unique MoveConfigId index enforces at most one
            // TransferRules row per MoveConfig.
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

            // CredentialsId is optional, and SpecifyCredentials is a separate flag, so the two are
            // not tied together by the schema.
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

            // Relationships are declared in a second pass, after every entity above exists, so
            // that each HasOne can resolve its target by name.
            modelBuilder.Entity("LorriNo.Move.Client.Models.BackupLocation", b =>
                {
                    // MoveConfigId is a non-null int, so the relationship is required, and cascade
                    // delete removes the BackupLocation together with its MoveConfig.
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithOne("BackupLocation")
                        .HasForeignKey("LorriNo.Move.Client.Models.BackupLocation", "MoveConfigId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No OnDelete is given for this optional link, so EF's default for optional
                    // relationships applies. Many locations may share one WindowsShareLocation
                    // through WithMany without a navigation back.
                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareLocation", "WindowsShareLocation")
                        .WithMany()
                        .HasForeignKey("WindowsShareLocationId");
                });

            // DuaFile points to Package twice. PartOfPackage fills Package.Files and
            // ErrorInPackage fills Package.ErrorFiles, and since both ids are nullable a file may
            // sit in either, both or neither.
            modelBuilder.Entity("LorriNo.Move.Client.Models.DuaFile", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.Package", "ErrorInPackage")
                        .WithMany("ErrorFiles")
                        .HasForeignKey("ErrorInPackageId");

                    // Changing either navigation name here must match the collection names on
                    // Package, or the next generated migration will treat them as new
                    // relationships.
                    b.HasOne("LorriNo.Move.Client.Models.Package", "PartOfPackage")
                        .WithMany("Files")
                        .HasForeignKey("PartOfPackageId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveConfig", b =>
                {
                    // This mirrors the BackupLocation link, so a share location can serve configs
                    // and backup locations at the same time.
                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareLocation", "WindowsShareLocation")
                        .WithMany()
                        .HasForeignKey("WindowsShareLocationId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveTask", b =>
                {
                    // Neither MoveConfig nor Package exposes a collection of tasks, so tasks are
                    // reached only from the MoveTask side.
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithMany()
                        .HasForeignKey("MoveConfigId");

                    b.HasOne("LorriNo.Move.Client.Models.Package", "Package")
                        .WithMany()
                        .HasForeignKey("PackageId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.Package", b =>
                {
                    // Many packages may reference the same Acknowledge row, since the link is
                    // declared with WithMany.
                    b.HasOne("LorriNo.Move.Client.Models.Acknowledge", "Acknowledged")
                        .WithMany()
                        .HasForeignKey("AcknowledgedId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.Provider", b =>
                {
                    // The HasOne call gives no navigation name, matching the missing
                    // back-reference on Provider noted above.
                    b.HasOne("LorriNo.Move.Client.Models.TransferRules")
                        .WithMany("Providers")
                        .HasForeignKey("TransferRulesId");
                });

            // As with BackupLocation, the required MoveConfigId makes cascade delete remove the
            // TransferRules row along with its MoveConfig.
            modelBuilder.Entity("LorriNo.Move.Client.Models.TransferRules", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithOne("TransferRules")
                        .HasForeignKey("LorriNo.Move.Client.Models.TransferRules", "MoveConfigId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Credentials are referenced, not owned, so one credentials row may serve several
            // share locations and is not deleted with them.
            modelBuilder.Entity("LorriNo.Move.Client.Models.WindowsShareLocation", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareCredentials", "Credentials")
                        .WithMany()
                        .HasForeignKey("CredentialsId");
                });
#pragma warning restore 612, 618
        }
    }
}
