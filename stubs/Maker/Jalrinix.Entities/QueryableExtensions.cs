// Stands in for Jalrinix.Entities' queryable helpers: IncludeDetails loads an entity query's navigations.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Jalrinix.Entities.Extensions.QueryableExtensions;

public static class IncludeDetailsExtensions
{
    /// <summary>Includes every navigation (not owned types) of the entity that an EF Core query of that entity starts from.</summary>
    public static IQueryable<T> IncludeDetails<T>(this IQueryable<T> query) where T : class
    {
        var finder = new QueryRootFinder();
        finder.Visit(query.Expression);
        if (finder.Root?.EntityType.ClrType != typeof(T))
        {
            return query;
        }

        foreach (var navigation in finder.Root.EntityType.GetNavigations().Where(x => !x.TargetEntityType.IsOwned()))
        {
            query = query.Include(navigation.Name);
        }

        foreach (var navigation in finder.Root.EntityType.GetSkipNavigations())
        {
            query = query.Include(navigation.Name);
        }

        return query;
    }

    private class QueryRootFinder : ExpressionVisitor
    {
        public EntityQueryRootExpression? Root { get; private set; }

        protected override Expression VisitExtension(Expression node)
        {
            if (node is EntityQueryRootExpression root)
            {
                Root ??= root;
                return node;
            }

            return base.VisitExtension(node);
        }
    }
}
