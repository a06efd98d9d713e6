namespace LorriNo.Sync.Client;

public interface IResult<T> : IErrorResult where T : IResult<T>
{
}
