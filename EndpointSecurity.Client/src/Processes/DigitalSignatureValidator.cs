/*
 * Decides whether a file carries a valid Authenticode signature whose signer subject matches an
 * expected name. It does this by feeding a PowerShell script through standard input and checking
 * the output for True.
 */
using EndpointSecurity.Client.Interface;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace EndpointSecurity.Client.Processes;

[SupportedOSPlatform("windows")]
public class DigitalSignatureValidator: IDigitalSignatureValidator
{
    private const string FilePathVariable = "SIGNATURE_CHECK_FILE_PATH";

    public bool IsValid(string filePath)
    {
        // The script reads the file path from an environment variable, so the path's characters
        // never become part of the script text.
        var powerShellCommand = "$signature = Get-AuthenticodeSignature -FilePath $env:" + FilePathVariable + "\r\nif ($signature.Status -eq \"Valid\" -and $signature.SignerCertificate.Subject -like \"*Garrato AS*\") \r\n{ return $true } else { return $false }";

        ProcessStartInfo prcInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true
        };
        prcInfo.Environment[FilePathVariable] = filePath ?? string.Empty;

        using (Process process = new Process())
        {
            process.StartInfo = prcInfo;
            process.Start();
            process.StandardInput.WriteLine(powerShellCommand);
            // The trailing empty line and the closed input let powershell.exe finish the
            // multi-line block and exit, so the ReadToEnd below can return.
            process.StandardInput.WriteLine();
            process.StandardInput.Close();

            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Close();

            // Only standard output is checked. Any result other than output containing True,
            // including an error or a missing file, gives false.
            return output.Contains("True");
        }
    }
}
