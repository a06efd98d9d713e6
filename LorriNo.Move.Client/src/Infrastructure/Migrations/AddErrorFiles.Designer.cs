using System;
using LorriNo.Move.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

namespace LorriNo.Move.Client.Infrastructure.Migrations
{
    [DbContext(typeof(FileTransferContext))]
    [Migration("20201215100736_AddErrorFiles")]
    partial class AddErrorFiles
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.1-servicing-10028");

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

            modelBuilder.Entity("LorriNo.Move.Client.Models.MoveConfig", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("BufferSize");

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

            modelBuilder.Entity("LorriNo.Move.Client.Models.BackupLocation", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithOne("BackupLocation")
                        .HasForeignKey("LorriNo.Move.Client.Models.BackupLocation", "MoveConfigId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("LorriNo.Move.Client.Models.WindowsShareLocation", "WindowsShareLocation")
                        .WithMany()
                        .HasForeignKey("WindowsShareLocationId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.DuaFile", b =>
                {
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
                    b.HasOne("LorriNo.Move.Client.Models.TransferRules")
                        .WithMany("Providers")
                        .HasForeignKey("TransferRulesId");
                });

            modelBuilder.Entity("LorriNo.Move.Client.Models.TransferRules", b =>
                {
                    b.HasOne("LorriNo.Move.Client.Models.MoveConfig", "MoveConfig")
                        .WithOne("TransferRules")
                        .HasForeignKey("LorriNo.Move.Client.Models.TransferRules", "MoveConfigId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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
