using System.Linq.Expressions;

namespace LorriNo.Sync.Client.Services.Sqlite;

/// <summary>
/// Builds predicates and CASE expressions that EF translates to SQL IN and CASE.
/// </summary>
public static class ExpressionExtensions
{
    public static Expression<Func<T, bool>> BuildInPredicate<T>(Expression<Func<T, Guid>> selector, IEnumerable<Guid> values)
    {
        var contains = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(Guid)],
            Expression.Constant(values.ToList()), selector.Body);
        return Expression.Lambda<Func<T, bool>>(contains, selector.Parameters);
    }

    /// <summary>
    /// CASE keySelector WHEN keys[i] THEN values[i] ... ELSE elseValue; valueSelector names the
    /// property the values are taken from.
    /// </summary>
    public static Expression<Func<T, TValue>> BuildCasePredicate<T, TKey, TValue>(
        Expression<Func<T, TKey>> keySelector, IEnumerable<TKey> keys,
        Expression<Func<T, TKey>> valueSelector, IEnumerable<TKey> values,
        Expression<Func<T, TValue>> elseValue)
    {
        var parameter = keySelector.Parameters[0];
        Expression body = Expression.Invoke(elseValue, parameter);
        foreach (var (key, value) in keys.Zip(values).Reverse())
        {
            body = Expression.Condition(
                Expression.Equal(keySelector.Body, Expression.Constant(key, typeof(TKey))),
                Expression.Convert(Expression.Constant(value, typeof(TKey)), typeof(TValue)),
                body);
        }

        return Expression.Lambda<Func<T, TValue>>(body, parameter);
    }
}
