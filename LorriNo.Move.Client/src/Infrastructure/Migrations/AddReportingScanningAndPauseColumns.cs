using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace LorriNo.Move.Client.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the columns the model has and no earlier migration created: which side an error came
    /// from and whether it was reported, when a task error was made, the cloud id and processed
    /// flag of a file, the scanning and notification settings of a configuration and the paused
    /// flag of a task. Existing rows get false, zero or the empty value.
    /// </summary>
    [DbContext(typeof(FileTransferContext))]
    [Migration("20261213223000_AddReportingScanningAndPauseColumns")]
    public class AddReportingScanningAndPauseColumns : Migration
    {
        private static readonly (string Table, string Column)[] _flags =
        [
            ("ErrorFiles", "Reported"), ("ErrorFiles", "IsSource"), ("TaskErrors", "Reported"), ("TaskErrors", "IsSource"),
            ("DuaFile", "Processed"), ("MoveConfig", "SendDesktopNotification"), ("MoveTasks", "Paused")
        ];

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var (table, column) in _flags)
            {
                migrationBuilder.AddColumn<bool>(name: column, table: table, type: "INTEGER", nullable: false, defaultValue: false);
            }

            migrationBuilder.AddColumn<DateTime>(name: "CreatedTime", table: "TaskErrors", type: "TEXT", nullable: false, defaultValue: DateTime.MinValue);
            migrationBuilder.AddColumn<Guid>(name: "CloudFileId", table: "DuaFile", type: "TEXT", nullable: false, defaultValue: Guid.Empty);
            migrationBuilder.AddColumn<int>(name: "FileScanningOptions", table: "MoveConfig", type: "INTEGER", nullable: false, defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var (table, column) in _flags.Append(("TaskErrors", "CreatedTime")).Append(("DuaFile", "CloudFileId")).Append(("MoveConfig", "FileScanningOptions")))
            {
                migrationBuilder.DropColumn(name: column, table: table);
            }
        }
    }
}
