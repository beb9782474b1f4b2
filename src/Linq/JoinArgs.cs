/*
 * Expression arguments for join translation, adding a string-keyed table lookup and a result type
 * to the base SqlExpressionArgs.
 */
using Obmetra.FrameWork7.Services.ORM;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace Obmetra.FrameWork7.ORM.Linq
{
    internal class JoinArgs : SqlExpressionArgs
    {
        public JoinArgs(Expression exp, string sql = "")
            : base(exp, sql)
        {
            TableList = new Dictionary<string, TableInfo>();
        }
        internal Dictionary<string, TableInfo> TableList { get; private set; }
        internal System.Type ReturnType { get; set; }
    }
}
