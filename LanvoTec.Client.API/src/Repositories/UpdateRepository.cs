namespace LanvoTec.Client.API.Repositories
{
    public class UpdateRepository
    {
    }
}
