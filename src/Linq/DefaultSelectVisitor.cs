/*
 * Finds the entity type produced by a result selector. The visit passes through unary nodes such
 * as a quote to reach the lambda. The lambda's return type is recorded only when it carries
 * EntityAttribute, either directly or inherited.
 */
using Obmetra.FrameWork7.Services.ORM;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 默认类型查询类，c# 类关联，linq 中使用 on 关键词
    /// </summary>
    class DefaultSelectVisitor : ExpressionVisitor
    {
        private Type _result;

        public Type GetSelect(Expression exp)
        {
            this.Visit(exp);
            // Null when no lambda with an entity return type was reached.
            return _result;
        }
        protected override Expression VisitUnary(UnaryExpression node)
        {
            this.Visit(node.Operand);

            return node;
        }
        protected override Expression VisitLambda<T>(System.Linq.Expressions.Expression<T> node)
        {
            var atts = node.ReturnType.GetCustomAttributes(typeof(EntityAttribute), true);
            if (atts.Count() > 0)
            {
                _result = node.ReturnType;
            }

            return node;
        }
    }
}
