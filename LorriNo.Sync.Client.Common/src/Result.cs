/*
 * Result base whose T must be a subclass of Result<T> with a public parameterless constructor, so
 * that CreateError can build an error instance of that concrete subclass.
 */
namespace LorriNo.Sync.Client;

public class Result<T> : ErrorResult, IResult<T> where T: Result<T>, new()
{
    protected Result(){}
    protected Result(string message)
    {
        IsError = true;
        ErrorMessage = message;
    }

    public static T CreateError(string message) => new T {IsError = true, ErrorMessage = message};
}
