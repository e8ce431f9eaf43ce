/*
 * Turns an object-initializer lambda into a set-based EF Core update. A call such as
 * query.UpdateFromQueryAsync(x => new T { Count = x.Count + 1 }) sends one UPDATE for the matching
 * rows without loading them.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace ObroVo_SharedKernal.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// Set-based update of the matching rows: each member set in the <c>new() { ... }</c> of
    /// updateFactory becomes one SetProperty of EF Core's ExecuteUpdateAsync.
    /// </summary>
    public static Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory)
        where T : class
    {
        var parameter = updateFactory.Parameters[0];
        // The body must be a MemberInitExpression with plain assignments. A body like x => x, or a
        // nested member binding, throws InvalidCastException here.
        var bindings = ((MemberInitExpression)updateFactory.Body).Bindings.Cast<MemberAssignment>().ToList();
        // Picks the SetProperty overload whose second parameter is an Expression, that is the one
        // taking a value lambda. Single throws if none or several match.
        var setProperty = typeof(UpdateSettersBuilder<T>).GetMethods().Single(m => m.Name == "SetProperty"
            && m.GetParameters()[1].ParameterType.IsGenericType
            && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>));

        // The returned int is the number of rows the database reports as updated.
        return query.ExecuteUpdateAsync(setters =>
        {
            foreach (var binding in bindings)
            {
                var property = (PropertyInfo)binding.Member;
                // Rebuilds x => x.Property with the factory's own parameter, so the value lambda
                // refers to the same row.
                var target = Expression.Lambda(Expression.Property(parameter, property), parameter);
                // Keeps the original parameter. For Count = x.Count + 1 the value is x => x.Count
                // + 1, read from each row.
                var value = Expression.Lambda(binding.Expression, parameter);
                // The generic method is closed over the property type, for example int for Count,
                // and invoked by reflection because that type is known only at run time.
                setProperty.MakeGenericMethod(property.PropertyType).Invoke(setters, [target, value]);
            }
        });
    }
}
