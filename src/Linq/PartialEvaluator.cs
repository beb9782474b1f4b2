/*
 * Folds every part of an expression that uses no lambda parameter into a constant holding its
 * value, so the builders see n + 1 or a captured variable as one value. Lambdas and quotes stay
 * as they are, and so do new, member-init and new-array nodes, which the builders read part by
 * part; the parts themselves are folded.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 局部求值器：把不含参数的子表达式计算为常量
    /// </summary>
    public class PartialEvaluator : ExpressionVisitor
    {
        private HashSet<Expression> mCandidates;

        /// <summary>
        /// 计算表达式中可以求值的部分
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public Expression Eval(Expression expression)
        {
            mCandidates = new HashSet<Expression>();
            new Nominator(mCandidates).Visit(expression);
            return Visit(expression);
        }

        public override Expression Visit(Expression node)
        {
            if (node == null || node.NodeType == ExpressionType.Constant || !mCandidates.Contains(node))
            {
                return base.Visit(node);
            }
            object value = Expression.Lambda(node).Compile().DynamicInvoke();
            return Expression.Constant(value, node.Type);
        }

        /// <summary>
        /// 找出不含参数、可以求值的节点
        /// </summary>
        private class Nominator : ExpressionVisitor
        {
            private readonly HashSet<Expression> mCandidates;
            private bool mCannotFold;

            public Nominator(HashSet<Expression> candidates)
            {
                mCandidates = candidates;
            }

            public override Expression Visit(Expression node)
            {
                if (node == null)
                {
                    return null;
                }
                bool outer = mCannotFold;
                mCannotFold = false;
                base.Visit(node);
                if (!mCannotFold)
                {
                    switch (node.NodeType)
                    {
                        case ExpressionType.Parameter:
                        case ExpressionType.Lambda:
                        case ExpressionType.Quote:
                        case ExpressionType.New:
                        case ExpressionType.MemberInit:
                        case ExpressionType.NewArrayInit:
                        case ExpressionType.NewArrayBounds:
                            mCannotFold = true;
                            break;
                        default:
                            mCandidates.Add(node);
                            break;
                    }
                }
                mCannotFold |= outer;
                return node;
            }
        }
    }
}
