/*
 * Implements a LINQ queryable whose expression tree is handed to a QueryProvider bound to a
 * DbProvider. The public constructor starts a new query. The internal constructor builds derived
 * queries and checks that the expression's type can be assigned to IQueryable<T>. Enumerating the
 * generic form calls Execute and then reads the provider's Result as an IList<T>. The non-generic
 * form enumerates the value that Execute returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM
{
    public class Query<T> :IQuery<T>
    {
        private QueryProvider provider;
        private Expression expression;

        public Query(IDbProvider dp) {
           
            this.provider = new QueryProvider();
            this.provider.DbProvider = dp;
            // The tree starts as a constant holding this query; LINQ operators applied later wrap
            // it in method-call nodes.
            this.expression = Expression.Constant(this);
        }

        internal Query(QueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            // A tree whose type is not assignable to IQueryable<T>, such as one ending in Count(),
            // is rejected here.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }
            this.provider = provider;
            this.expression = expression;
        }

        Expression IQueryable.Expression
        {
            get { return this.expression; }
        }

        Type IQueryable.ElementType
        {
            get { return typeof(T); }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return this.provider; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            this.provider.Execute<T>(this.expression);
            // The return value of Execute<T> is not used; the rows come from provider.Result,
            // which must hold an IList<T> after Execute has run.
            return (this.provider.Result as IList<T>).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)(this.provider.Execute(this.expression))).GetEnumerator();
        }
    }
}
