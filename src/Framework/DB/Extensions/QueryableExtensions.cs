/*
 * Sorts and pages an IQueryable in the database. The sort field is resolved by name at run time,
 * and the count and the page are two separate queries.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;

namespace GALREVAN.Framework.DB.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// One page of the query, sorted by sort: "+Field" or "Field" ascending, "-Field" descending;
    /// an empty sort keeps the query's own order.
    /// </summary>
    public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int page, int pageSize, string sort)
    {
        if (!string.IsNullOrWhiteSpace(sort))
        {
            var descending = sort.StartsWith('-');
            var parameter = Expression.Parameter(typeof(T), "x");
            // The name must match a property of T, else Expression.Property throws; "-Name" gives
            // OrderByDescending(x => x.Name).
            var property = Expression.Property(parameter, sort.TrimStart('+', '-'));
            var keySelector = Expression.Lambda(property, parameter);
            // Calling the generic Queryable method with the key's own type lets int or date keys
            // sort, and the provider still translates it to SQL.
            query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable),
                descending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy),
                new[] { typeof(T), property.Type }, query.Expression, Expression.Quote(keySelector)));
        }

        // The count covers the whole query; page 2 with pageSize 20 skips 20 rows and takes the
        // next 20.
        return new Pagination<T>
        {
            TotalRecords = await query.CountAsync(),
            Content = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(),
            CurrentPage = page,
            PageSize = pageSize
        };
    }
}
