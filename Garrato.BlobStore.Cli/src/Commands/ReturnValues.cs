/*
 * Process exit codes: zero for success, minus one for failure.
 */
namespace Garrato.BlobStore.Cli.Commands;

public enum ReturnValues
{
    Success = 0,
    Failure = -1
}
