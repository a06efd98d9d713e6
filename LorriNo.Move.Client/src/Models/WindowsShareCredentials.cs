namespace LorriNo.Move.Client.Models;

/// <summary>
/// Equality covers username, password and domain; Id is left out.
/// </summary>
public class WindowsShareCredentials
{
    public int Id { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string? Domain { get; set; }

    public static bool operator ==(WindowsShareCredentials lhs, WindowsShareCredentials rhs) => lhs is null ? rhs is null : lhs.Equals(rhs);
    public static bool operator !=(WindowsShareCredentials lhs, WindowsShareCredentials rhs) => !(lhs == rhs);

    public override bool Equals(object? obj)
    {
        if (obj is not WindowsShareCredentials other)
        {
            return false;
        }

        return other.Username == Username &&
               other.Password == Password &&
               other.Domain == Domain;
    }

    public override int GetHashCode()
    {
        // Id is left out of the combined hash, as it is left out of Equals, so two equal credentials
        // with different Ids hash alike.
        int hashUsername = Username.GetHashCode();
        int hashPassword = Password.GetHashCode();
        // Domain is optional, so a null domain counts as 0.
        int hashDomain = Domain?.GetHashCode() ?? 0;

        return hashUsername ^ hashPassword ^ hashDomain;
    }
}
