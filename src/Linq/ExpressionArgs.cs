/*
 * Carries a LINQ expression into a visitor's Resolve; subclasses add the outputs a visitor fills
 * in.
 */
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM.Linq
{
    public class ExpressionArgs
    {
        public ExpressionArgs(Expression exp)
        {
            Exp = exp;
        }

        //对应的表达式
        public Expression Exp { get; internal set; }
    }
}
