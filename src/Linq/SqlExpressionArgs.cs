/*
 * Adds the SQL text a visitor produces. It starts as an empty string, and QueryProvider reads it
 * once Resolve returns.
 */
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM.Linq
{
    public class SqlExpressionArgs:ExpressionArgs
    {
        #region 构造函数

        public SqlExpressionArgs(Expression exp, string sql = "")
            : base(exp)
        {
            Sql = sql;
        }

        #endregion

        #region 属性
        
        public string Sql { get; internal set; }

        #endregion
    }
}
