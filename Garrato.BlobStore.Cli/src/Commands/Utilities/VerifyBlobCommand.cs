/*
 * Checks one blob's integrity through the utilities client built from the settings' Uri, with the
 * blob id as a required option. The server's answer prints as valid or invalid. A NotFound gRPC
 * error and any other exception each print a message and give -1.
 */
using System.ComponentModel;
using System.Diagnostics;

using Garrato.BlobStore.Client;
using Garrato.BlobStore.Cli.Settings;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class VerifyBlobSettings : ClientSettings
{
    /// <summary>
    /// BlobId is required, so the command is not run without an id.
    /// </summary>
    [CommandOption("-i|--id")]
    [Description("The key of the blob to verify.")]
    public required Guid BlobId { get; set; }

}
public class VerifyBlobCommand : AsyncCommand<VerifyBlobSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, VerifyBlobSettings settings)
    {
        // This check sits outside the try, so a null Uri throws instead of returning -1.
        ArgumentNullException.ThrowIfNull(settings.Uri);

        var client = ClientFactory.CreateUtilitiesClient(settings.Uri);


        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        try
        {
            // True or false reports the server's check; a missing blob surfaces as an RpcException
            // instead.
            bool result = await client.VerifyBlob(settings.BlobId);

            AnsiConsole.MarkupLine($"[bold]Blob {settings.BlobId} is {(result ? "valid" : "invalid")}[/]");
        }
        catch (global::Grpc.Core.RpcException ex) when (ex.StatusCode is global::Grpc.Core.StatusCode.NotFound)
        {
            // The filtered NotFound catch runs before the general one, so only other failures
            // reach it.
            AnsiConsole.MarkupLine("[Red]Blob was not found.[/]");
            return -1;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[Red]Unknown error.[/]");
            AnsiConsole.WriteException(ex);
            return -1;
        }
        finally
        {
            stopwatch.Stop();

        }

        // An invalid blob still exits with 0.
        return 0;
    }
}
