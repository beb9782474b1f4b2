/*
 * Reads the column name from the PropertyAttribute of the member accessed in an expression, such
 * as the body of a selector lambda, looking through unary conversions on the way.
 */
using System;
using System.Linq.Expressions;


namespace Obmetra.FrameWork7.ORM.Linq
{
    public class SelectBuilder: ExpressionVisitor
    {
        private string fields;

        public string GetPropertyName(Expression exp)
        {
            // fields is not reset between calls, so when no attributed member is reached the
            // result is null on a fresh instance or the name from an earlier call on a reused one.
            Visit(exp);
            return fields;
        }
        /// <summary>
        /// 得到属性特性中定义的字段名
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitMember(MemberExpression node)
        {
            object[] atts = node.Member.GetCustomAttributes(true);
            foreach (object att in atts)
            {
                if (att is Obmetra.FrameWork7.Services.ORM.PropertyAttribute)
                {
                    this.fields = (att as Obmetra.FrameWork7.Services.ORM.PropertyAttribute).FieldName;

                    // Only the first PropertyAttribute counts and the member's inner expression is
                    // not visited, so for x.A.B the column of B is returned.
                    break;
                }
            }
            return node;
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {
            Expression o = this.Visit(u.Operand);
            if (o != u.Operand)
            {
                return Expression.MakeUnary(u.NodeType, o, u.Type, u.Method);
            }
            return u;
        }
    }
}
