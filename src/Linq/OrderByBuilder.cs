/*
 * Turns a member selector into one ORDER BY term: an optional alias prefix, the provider-formatted
 * column and ASC or DESC. Build visits the expression; VisitUnary unwraps the conversion that
 * Func<T, object> puts around value-type members, and VisitMember records the member without
 * visiting its children.
 */
using Obmetra.FrameWork7.Services.ORM;
using System;
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// with give Sql Expression
    /// </summary>
    public class OrderByBuilder : System.Linq.Expressions.ExpressionVisitor, IBuilder
    {
        private OrderByDirection _Direction;
        private ProviderInfo _proinfo;
        private ComandInfo _cmdinfo;
        /// <summary>
        /// Holds the alias followed by a dot, or stays empty so the term is unqualified.
        /// </summary>
        private string mTableName = string.Empty;
        private string orderby = string.Empty;
        public OrderByBuilder(OrderByDirection direction,ProviderInfo info,string tablename = null)
        {
            _Direction = direction;
            _proinfo = info;
            _cmdinfo = ProviderCommon.GetComandInfo(info);
            if(!string.IsNullOrWhiteSpace(tablename)){
                mTableName = tablename + ".";
            }
        }
        #region IBuilder 成员

        public BuildResult Build(Expression expression)
        {
            this.Visit(expression);
            return new BuildResult { ResultString = orderby };
        }
        protected override Expression VisitMember(MemberExpression node)
        {
            if (node == null)
            {
                return node;
            }

            // Assigns rather than appends, so only the last member visited ends up in the result;
            // e.g. x => x.Age with alias o gives 'o.' plus the formatted Age column and ASC.
            orderby = mTableName + (string.Format("{0} {1}", DalCommon.GetFormatField(_cmdinfo,node.Member.Name), _Direction == OrderByDirection.ASC ? "ASC" : "DESC"));
            return node;
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {

            if (u == null)
            {
                return u;
            }

            // Visiting the operand is what reaches the member inside a boxing conversion such as
            // Convert(x.Age).
            Expression operand = this.Visit(u.Operand);
            if (operand != u.Operand)
            {
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            }

            return u;
        }
        #endregion
    }
}
