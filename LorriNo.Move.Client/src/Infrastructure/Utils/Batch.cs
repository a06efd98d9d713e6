namespace LorriNo.Move.Client.Infrastructure.Utils;

/// <summary>
/// Items sent to the server together in one request.
/// </summary>
public class Batch<T> : List<T>
{
    public Batch(params T[] items) : base(items)
    {
    }
}
