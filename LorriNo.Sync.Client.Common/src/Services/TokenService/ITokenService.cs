namespace LorriNo.Sync.Client.Services.TokenService;

public interface ITokenService
{
    Task<string> GetToken();

    Task<string> RefreshToken();
}
