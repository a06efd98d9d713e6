using System.Diagnostics;

namespace LorriNo.Move.Tests;

/// <summary>Runs a program of the solution from the test's output folder, as its users run it.</summary>
public static class ProgramRunner
{
    public static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(string assemblyName, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await stdout, await stderr);
    }
}
