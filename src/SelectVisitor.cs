/*
 * Turns a Select lambda into a column list and records what it projects. Member accesses write
 * Table.[Field] from the entity and property attributes, anonymous-type arguments and member
 * bindings are written comma-separated, and each assignment pairs the last field name seen with
 * its target member. Text is buffered in _Out and appended to SelectArgs.Sql at the end of
 * Resolve. Members, Constructor, AnonymousMembers and ExistMembers are filled along the way for
 * QueryProvider's row mapping.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Obmetra.FrameWork7.ORM.Linq;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM
{
    public class SelectVisitor : LinqVisitor
    {
        #region 成员
        private void Out(string s)
        {
            _Out.Append(s);
        }

        /// <summary>
        /// The last field name written by VisitMember. VisitMemberAssignment reads it right after
        /// visiting the assigned expression, so the pairing depends on that order.
        /// </summary>
        private string fieldName = "";
        private StringBuilder _Out = new StringBuilder();
        private SelectArgs _Args;
        #endregion

        #region MemberBinding重载
        /// <summary>
        /// Hides the base dispatcher and is called by the member-init loop below, sending
        /// assignments to the VisitMemberAssignment override.
        /// </summary>
        protected virtual MemberBinding VisitMemberBinding(MemberBinding node)
        {
            switch (node.BindingType)
            {
            case MemberBindingType.Assignment:
                return this.VisitMemberAssignment((MemberAssignment)node);
            case MemberBindingType.MemberBinding:
                return this.VisitMemberMemberBinding((MemberMemberBinding)node);
            case MemberBindingType.ListBinding:
                return this.VisitMemberListBinding((MemberListBinding)node);
            default:
                return node;
            }
        }

        protected override MemberAssignment VisitMemberAssignment(MemberAssignment node)
        {
            base.Visit(node.Expression);
            // When a field name is already recorded, its first member is kept.
            if (!_Args.ExistMembers.ContainsKey(fieldName))
                _Args.ExistMembers.Add(fieldName, node.Member);
            return node;
        }
        #endregion

        #region 重载
        public override void Resolve(object sender, ExpressionArgs args)
        {
            _Args = args as SelectArgs;
            // The entity that the Select reads, whose table GetSql writes after FROM.
            _Args.Type = (args.Exp as MethodCallExpression).Method.GetGenericArguments()[0];

            // Arguments[1] of Select is the quoted selector lambda. VisitUnary strips the quote
            // and VisitLambda continues into the body.
            Visit((args.Exp as MethodCallExpression).Arguments[1]);
            // Appends rather than assigns, so text from an earlier Select on the same args is
            // kept.
            _Args.Sql += _Out.ToString();
        }
        #endregion

        #region 剥取常见exp，如()
        /// <summary>
        /// Only the operand is visited, so quotes and conversions add no text.
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression node)
        {
            base.Visit(node.Operand);
            return node;
        }

        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            return base.Visit(node.Body);
        }

        /// <summary>
        /// For new { a.X, b.Y } the arguments are visited in order with commas between, giving
        /// "A.[X],B.[Y]". The constructor and its members are stored on the args.
        /// </summary>
        protected override Expression VisitNew(NewExpression node)
        {
            for (int i = 0; i < node.Arguments.Count; i++)
            {
                if (i > 0)
                {
                    this.Out(",");
                }
                base.Visit(node.Arguments[i]);
            }
            _Args.Members = node.Members;
            //用于匿名类而没有new的情况
            _Args.Constructor = node.Constructor;
            return node;
        }

        /// <summary>
        /// Bindings are written first, with commas between. The NewExpression is visited
        /// afterwards; for new T { ... } it has no arguments and writes nothing, but it overwrites
        /// Members and Constructor.
        /// </summary>
        protected override Expression VisitMemberInit(MemberInitExpression node)
        {
            for (int i = 0, n = node.Bindings.Count; i < n; i++)
            {
                if (i > 0)
                {
                    this.Out(",");
                }
                this.VisitMemberBinding(node.Bindings[i]);
            }
            this.Visit(node.NewExpression);
            return node;
        }

        /// <summary>
        /// The table comes from EntityAttribute on the member's ReflectedType and the field from
        /// PropertyAttribute. For t.Name mapped to table T and field N this writes "T.[N]". A
        /// member without PropertyAttribute writes only the table name, if any, and leaves
        /// fieldName unchanged.
        /// </summary>
        protected override Expression VisitMember(MemberExpression node)
        {
            object[] objs = node.Member.ReflectedType.GetCustomAttributes(true);
            foreach (Object s in objs)
            {
                if (s is EntityAttribute)
                {
                    Out((s as EntityAttribute).TableName);
                    break;
                }
            }
            objs = node.Member.GetCustomAttributes(true);
            foreach (Object s in objs)
            {
                if (s is PropertyAttribute)
                {
                    Out(".[" + (s as PropertyAttribute).FieldName + "]");
                    fieldName = (s as PropertyAttribute).FieldName;
                    break;
                }
            }
            // Every visited member is recorded, mapped or not. QueryProvider matches these names
            // against join table keys.
            _Args.AnonymousMembers.Add(node.Member);
            // For a nested access a.B.C only the outer member's text and field name are kept; the
            // inner members are still recorded. The lambda parameter at the bottom writes nothing.
            int length = _Out.Length;
            string outerField = fieldName;
            Visit(node.Expression);
            _Out.Length = length;
            fieldName = outerField;
            return node;
        }
        #endregion
    }
}
