/*
 * Holds an ordering expression and optional SQL text, passing both straight to SqlExpressionArgs.
 */
using System.Linq.Expressions;
using Obmetra.FrameWork7.ORM.Linq;

namespace Obmetra.FrameWork7.ORM
{
    public class OrderByArgs : SqlExpressionArgs
    {
        public OrderByArgs(Expression exp, string sql = "")
            : base(exp, sql)
        {
        }
    }
}
