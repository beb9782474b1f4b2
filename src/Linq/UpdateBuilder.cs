/*
 * Turns an update expression shaped like x => new R { A = ..., B = ... } into a dictionary from
 * member name to value. Build first runs the tree through PartialEvaluator.Eval and then visits
 * the result. Each member initialisation found adds one entry per assignment. The returned
 * BuildResult carries only Arguments, and ResultString stays null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM.Linq
{
    public class UpdateBuilder : ExpressionVisitor, IBuilder
    {

        protected Stack<string> _conditionParts;
        private ComandInfo Cmdinfo;

        private ProviderInfo Proinfo; 

        private Dictionary<string, object> Arguments { get; set; }


        public UpdateBuilder(ProviderInfo pinfo)
        {

            this._conditionParts = new Stack<string>();
            this.Arguments = new Dictionary<string, object>();
            this.Proinfo = pinfo;

            this.Cmdinfo = ProviderCommon.GetComandInfo(pinfo);
           
        }



        /// <summary>
        /// Arguments live on the instance, so a second Build on the same builder adds to the first
        /// result and throws on a repeated member name.
        /// </summary>
        public virtual BuildResult Build(Expression expression)
        {
            Obmetra.FrameWork7.ORM.Linq.PartialEvaluator pe = new PartialEvaluator();
            Expression pexp = pe.Eval(expression);
            this.Visit(pexp);

            return new BuildResult() { Arguments = this.Arguments };
        }

      

        protected override Expression VisitMemberInit(MemberInitExpression node)
        {
            

            // Cast throws InvalidCastException when a binding is a list or nested member binding
            // instead of a plain assignment.
            foreach (MemberAssignment assignment in node.Bindings.Cast<MemberAssignment>())
            {
               string  name = assignment.Member.Name;
                object value = this.EvalExpression(assignment.Expression);

 

                // Dictionary.Add throws ArgumentException if the same member name was already
                // recorded.
                this.Arguments.Add(name, value);
            }
            return node;
        }



        /// <summary>
        /// Only constants and member accesses are evaluated. A member access is compiled and
        /// invoked to read its current value. Any other node, for example x.Count + 1, gives null.
        /// </summary>
        private object EvalExpression(Expression exp)
        {


            if (exp.NodeType == ExpressionType.Constant)
            {
                return ((ConstantExpression)exp).Value;
            }
            if (exp.NodeType == ExpressionType.MemberAccess)
            {
                return Expression.Lambda(exp).Compile().DynamicInvoke();
            }
            return null;
        }

    }
}
