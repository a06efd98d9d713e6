/*
 * Describes a network share location and gives it value equality that ignores Id. Two locations
 * are equal when server, share name, path, the SpecifyCredentials flag and the credentials all
 * match.
 */
namespace LorriNo.Move.Client.Models;

public class WindowsShareLocation
{
    public int Id { get; set; }
    public string ServerAddress { get; set; }
    public string ShareName { get; set; }
    public string Path { get; set; }
    public bool SpecifyCredentials { get; set; }
    public WindowsShareCredentials? Credentials { get; set; }

    public static bool operator ==(WindowsShareLocation lhs, WindowsShareLocation rhs) => lhs is null ? rhs is null : lhs.Equals(rhs);
    public static bool operator !=(WindowsShareLocation lhs, WindowsShareLocation rhs) => !(lhs == rhs);

    public override bool Equals(object? obj)
    {
        if (obj is not WindowsShareLocation other)
        {
            return false;
        }

        // Credentials is compared through the WindowsShareCredentials == operator, so two null
        // credentials count as equal, and otherwise username, password and domain are compared
        // rather than references.
        return other.ServerAddress == ServerAddress &&
               other.ShareName == ShareName &&
               other.SpecifyCredentials == SpecifyCredentials &&
               other.Credentials == Credentials &&
               other.Path == Path;
    }

    public override int GetHashCode()
    {
        // SpecifyCredentials is hashed while Credentials is not, and Id is left out as it is in
        // Equals.
        int hashServerAddress = ServerAddress.GetHashCode();
        int hashShareName = ShareName.GetHashCode();
        int hashPath = Path.GetHashCode();
        int hashSpecifyCredentials = SpecifyCredentials.GetHashCode();
        int hashIsCredentialsShareLocation = SpecifyCredentials.GetHashCode();

        return hashServerAddress ^ hashShareName ^ hashPath ^ hashSpecifyCredentials ^ hashIsCredentialsShareLocation;
    }
}
