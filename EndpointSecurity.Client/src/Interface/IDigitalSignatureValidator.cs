namespace EndpointSecurity.Client.Interface;

/// <summary>
/// Implementations should return false rather than throw when the file has no signature.
/// </summary>
public interface IDigitalSignatureValidator
{
    /// <summary>
    /// Check if a file has a valid digital signature
    /// </summary>
    /// <param name="filePath">Path to file containing signature</param>
    /// <returns>True if the signature of the file is valid, false otherwise or if signature is missing</returns>
    bool IsValid(string filePath);
}
