/*
 * Exit codes the commands cast to int and return to the process.
 */
namespace LorriNo.Move.Client.Cli.Commands;

public enum ReturnValues
{
    Success = 0,
    Failure = 1
}
