/*
 * Turns the key selector of an OrderBy-style method call into a "Table.[Column]" fragment appended
 * to SqlExpressionArgs.Sql. The table comes from the member's EntityAttribute and the column from
 * its PropertyAttribute, reached through the quoted lambda and any conversions.
 */
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;
namespace Obmetra.FrameWork7.ORM.Linq
{
    public class OrderByVisitor : LinqVisitor
    {
        string tableName = "";

        string fieldName = "";

        public override void Resolve(object sender, ExpressionArgs args)
        {
            SqlExpressionArgs sqlArgs = args as SqlExpressionArgs;
            // Arguments[1] is the quoted key-selector lambda; VisitUnary and VisitLambda just
            // descend to the member. No direction keyword or separator is added here, and on a
            // fresh instance with no attributes found ".[]" is appended.
            this.Visit((args.Exp as MethodCallExpression).Arguments[1]);
            sqlArgs.Sql += tableName + ".[" + fieldName + "]";

        }

        protected override Expression VisitUnary(UnaryExpression node)
        {

            this.Visit(node.Operand);
            return node;

        }

        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            return Visit(node.Body);

        }

        protected override Expression VisitMember(MemberExpression node)
        {
            object[] atts = node.Member.GetCustomAttributes(true);
            SetTableName(node.Member.ReflectedType.GetCustomAttributes(true));
            SetFieldName(atts);
            // Visiting continues into the member's own expression, so in x.A.B the member A is
            // visited after B and any attribute it carries overwrites the names taken from B.
            return Visit(node.Expression);
        }

        private void SetTableName(object[] atts)
        {
            // The loop does not break, so with several matching attributes the last one wins;
            // SetFieldName behaves the same way.
            foreach (object att in atts)
            {
                if (att is EntityAttribute)
                {
                    EntityAttribute a = att as EntityAttribute;
                    tableName = a.TableName;
                }
            }
        }
        private void SetFieldName(object[] atts)
        {
            foreach (object att in atts)
            {
                if (att is PropertyAttribute)
                {
                    PropertyAttribute a = att as PropertyAttribute;
                    fieldName = a.FieldName;
                }
            }
        }
    }
}
