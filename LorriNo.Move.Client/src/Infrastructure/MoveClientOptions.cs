/*
 * Holds the client's URL and an optional temporary-folder path setting.
 */
using LorriNo.Move.MultiFile;
using Microsoft.Extensions.Configuration;

namespace LorriNo.Move.Client.Infrastructure;

public class MoveClientOptions
{
    public string ClientUrl { get; set; }
    public string? TempFolderPath { get; set; }

}
