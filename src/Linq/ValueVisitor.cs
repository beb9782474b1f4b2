/*
 * Evaluates a literal or captured-variable expression without compiling it. The constant at the
 * bottom becomes the current value, and each enclosing field or property access then reads from
 * that value in turn. For Take(n) with a local n, the constant is the closure object, and the
 * field access on it yields the value of n.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Obmetra.FrameWork7.ORM.Linq
{
    public class ValueVisitor : ExpressionVisitor
    {
        private Object _Result;

        public Object GetMemberValue(Expression exp)
        {
            Visit(exp);
            return _Result;
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            MemberInfo member = node.Member;
            // Visiting the inner expression first leaves its value in _Result, so this member is
            // read from that object.
            Visit(node.Expression);

            if (member.MemberType == MemberTypes.Property)
                _Result = ((PropertyInfo)member).GetValue(_Result, null);
            if (member.MemberType == MemberTypes.Field)
                _Result = ((FieldInfo)member).GetValue(_Result);

            return node;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            _Result = node.Value;
            return node;
        }
    }
}
