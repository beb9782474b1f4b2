/*
 * Translates the predicate of a Where call into a SQL condition with named parameters, writing the
 * text to WhereArgs.Sql and each value to WhereArgs.Arguments under @P0, @P1 and so on. Resolve
 * runs the predicate through PartialEvaluator and records a predicate that is just true or false
 * in NullWhereValue instead of producing SQL. Otherwise it walks the tree: members become
 * "Table.[Column]", constants become parameters, operators become bracketed SQL, and StartsWith,
 * EndsWith and Contains become LIKE or IN. The text accumulates in _Out and is joined to earlier
 * conditions with " And ".
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Obmetra.FrameWork7.Services.ORM;


namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// Where语句解析器
    /// </summary>
    public class WhereVisitor : LinqVisitor
    {
        #region Properties

        /// <summary>
        /// Not cleared in Resolve, so the joined text holds everything this instance has visited.
        /// </summary>
        StringBuilder _Out = new StringBuilder();

        /// <summary>
        /// Next parameter number; GetParamerName reads then increments it, so names are consecutive
        /// in visiting order.
        /// </summary>
        private int _Index=0;

        private WhereArgs _Args;

        /// <summary>
        /// Where语句解析器
        /// </summary>
        public WhereVisitor()
        {

        }

        public override void Resolve(object sender, ExpressionArgs args)
        {
            _Args = args as WhereArgs;
            // A later Where numbers its parameters on from those of the earlier ones.
            _Index = _Args.Arguments.Count;

            PartialEvaluator s = new PartialEvaluator();
            // Arguments[1] of the Where call is the quoted predicate lambda, the shape IsNullWhere
            // inspects.
            Expression ep = s.Eval((args.Exp as MethodCallExpression).Arguments[1]);

            // A constant predicate adds no SQL and no parameters, so Sql stays as earlier Where
            // calls left it.
            if (IsNullWhere(ep))
                return;

            Visit(ep);
            // Successive Where calls give "A And B"; a real condition takes the place of an earlier TRUE.
            _Args.Sql = string.IsNullOrEmpty(_Args.Sql) ? this._Out.ToString() : _Args.Sql + " And " + this._Out;
            if (_Args.NullWhereValue == true)
                _Args.NullWhereValue = null;

        }

        /// <summary>
        /// 检查是否条件为TURE或FALSE
        /// </summary>
        /// <param name="exp">条件表达式</param>
        /// <returns>如果为TRUE则返回TRUE，否则FALSE</returns>
        private bool IsNullWhere(Expression exp)
        {
            // Matches only a quoted lambda whose whole body is a bool constant, such as x => true;
            // x => 1 == 1 matches only if PartialEvaluator has already folded it into a constant.
            if ((exp.NodeType == ExpressionType.Quote
                && (exp as UnaryExpression).Operand.NodeType == ExpressionType.Lambda
                && ((exp as UnaryExpression).Operand as LambdaExpression).Body.NodeType == ExpressionType.Constant
                && ((exp as UnaryExpression).Operand as LambdaExpression).Body.Type.Equals(typeof(bool))))
            {
                // Worked example: from a fresh state, Where(x => true) sets NullWhereValue to
                // true, and a later Where(x => x.Id > 1) writes its SQL and resets the flag to
                // null. With a condition already present, Where(x => false) still sets false, and
                // once false nothing here changes it.
                bool value = (bool)(((exp as UnaryExpression).Operand as LambdaExpression).Body
                    as ConstantExpression).Value;
                // ANDed to earlier Where calls: an earlier FALSE stays, and TRUE keeps an earlier condition.
                if (_Args.NullWhereValue != false && !(value && !string.IsNullOrEmpty(_Args.Sql)))
                    _Args.NullWhereValue = value;
                return true;
            }

            return false;
        }

        #endregion

        #region Methods

        private string GetParamerName()
        {
            // For example, with two arguments already present the first name issued is "@P2".
            return string.Concat("@P", _Index++);
        }

        private void Out(string s)
        {
            this._Out.Append(s);
        }
        #endregion

        #region Override Methods

        protected override Expression VisitBinary(BinaryExpression node)
        {

            string oper;
            switch (node.NodeType)
            {
                case ExpressionType.Add:
                    oper = "+";
                    break;
                case ExpressionType.AddChecked:
                    oper = "+";
                    break;
                case ExpressionType.And:
                    oper = "And";
                    break;
                case ExpressionType.AndAlso:
                    oper = "And";
                    break;
                case ExpressionType.Coalesce:
                    throw new InvalidOperationException();
                case ExpressionType.ConvertChecked:
                    throw new InvalidOperationException();
                case ExpressionType.Divide:
                    oper = "/";
                    break;
                case ExpressionType.Equal:
                    oper = "=";
                    break;
                case ExpressionType.ExclusiveOr:
                    throw new InvalidOperationException();
                case ExpressionType.GreaterThan:
                    oper = ">";
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    oper = ">=";
                    break;
                case ExpressionType.Invoke:
                    throw new InvalidOperationException();
                case ExpressionType.Lambda:
                    throw new InvalidOperationException();
                case ExpressionType.LeftShift:
                    throw new InvalidOperationException();
                case ExpressionType.LessThan:
                    oper = "<";
                    break;
                case ExpressionType.LessThanOrEqual:
                    oper = "<=";
                    break;
                case ExpressionType.Modulo:
                    oper = "%";
                    break;
                case ExpressionType.MultiplyChecked:
                    oper = "*";
                    break;
                case ExpressionType.Multiply:
                    oper = "*";
                    break;
                case ExpressionType.NotEqual:
                    oper = "<>";
                    break;
                case ExpressionType.Parameter:
                    throw new InvalidOperationException();
                case ExpressionType.Or:
                    oper = "Or";
                    break;
                case ExpressionType.OrElse:
                    oper = "Or";
                    break;
                case ExpressionType.Power:
                    throw new InvalidOperationException();
                case ExpressionType.Quote:
                    throw new InvalidOperationException();
                case ExpressionType.RightShift:
                    throw new InvalidOperationException();
                case ExpressionType.Subtract:
                    oper = "-";
                    break;
                case ExpressionType.SubtractChecked:
                    oper = "-";
                    break;

                default:
                    throw new InvalidOperationException();
            }

            this.Out("(");
            this.Visit(node.Left);
            this.Out(" ");
            // Only the right operand is tested, so a null comparison is recognised as member ==
            // null but not as null == member; any operator other than "=" with a null right side
            // gives IS NOT NULL.
            if (CheckIsNull(node.Right))
            {
                Out(oper == "=" ? " IS NULL" : " IS NOT NULL");
            }
            else
            {
                this.Out(oper);
                this.Out(" ");
                this.Visit(node.Right);
            }
            this.Out(")");
            return node;
        }

        /// <summary>
        /// 检查是否为NULL
        /// </summary>
        private bool CheckIsNull(Expression exp)
        {
            // A constant null wrapped in a Convert node is treated the same as a bare null
            // constant.
            if (exp.NodeType == ExpressionType.Constant)
            {
                return (((ConstantExpression)exp).Value == null);

            }
            else if (exp.NodeType == ExpressionType.Convert)
            {
              return (((UnaryExpression)exp).Operand.NodeType == ExpressionType.Constant
                &&((ConstantExpression)((UnaryExpression)exp).Operand).Value==null);
            }
            return false;
        }
        

        protected override Expression VisitMember(MemberExpression node)
        {
            // The table name comes from the type through which the member was reached
            // (ReflectedType), which is also recorded as ReturnType; a type without
            // EntityAttribute writes no table prefix, and a member without PropertyAttribute
            // writes no column.
            object[] atts = node.Member.ReflectedType.GetCustomAttributes(true);
            //先处理类级别的特性
            foreach (object att in atts)
            {
                
                if (att is EntityAttribute)
                {
                    this.Out((att as EntityAttribute).TableName);
                    _Args.ReturnType = node.Member.ReflectedType;
                    break;
                }
            }

            //后处理属性级别的特性
            atts = node.Member.GetCustomAttributes(true);
            foreach (object att in atts)
            {
                if (att is PropertyAttribute)
                {
                    this.Out(".[" + (att as PropertyAttribute).FieldName);
                    this.Out("]");
                    break;
                }
            }
            //值类型的静态成员作为参数传入其值
            if (node.Member.DeclaringType.IsValueType && node.Expression == null)
            {
                // For example, DateTime.Now has no instance expression and a value-type declaring
                // type, so it is read here and written as a parameter holding the current time;
                // static members of reference types get no such handling.
                if (node.Member.MemberType == MemberTypes.Property)
                {
                    PropertyInfo propInfo = node.Member as PropertyInfo;
                    if (propInfo != null)
                    {
                        string n = this.GetParamerName();
                        Out(n);
                        _Args.Arguments[n] = propInfo.GetValue(null, null);
                    }


                }
                if (node.Member.MemberType == MemberTypes.Field)
                {
                    FieldInfo filedInfo = node.Member as FieldInfo;
                    if (filedInfo != null)
                    {
                        string n = this.GetParamerName();
                        Out(n);
                        _Args.Arguments[n] = filedInfo.GetValue(null);
                    }
                }
            }




            // For a static member node.Expression is null and the base visitor returns without
            // writing; for x.Age it is the lambda parameter, which also writes nothing.
            this.Visit(node.Expression);
            return node;
        }

        /// <summary>
        /// 参数对象中间插入参数名
        /// </summary>
        protected override Expression VisitConstant(ConstantExpression node)
        {
            // For example, the constant "abc" becomes "@P0" in the text with Arguments["@P0"] =
            // "abc", while a null constant is written as the literal null.
            if (node.Value != null)
            {
                string n = this.GetParamerName();
                this.Out(n);

                _Args.Arguments[n] = node.Value;
            }
            else
                Out("null");
                    return node;
        }

        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            // The base VisitParameter writes nothing, so visiting the parameter leaves the text
            // unchanged.
            if (node.Parameters.Count == 1)
            {
                Visit(node.Parameters[0]);
            }

            // ReturnType is set here only when the lambda itself returns an entity type, which a
            // bool predicate never does; for ordinary predicates VisitMember sets it.
            object[] atts = node.ReturnType.GetCustomAttributes(typeof(EntityAttribute), true);
            
            if (atts.Length > 0)
            {
                _Args.ReturnType = node.ReturnType;
            }
            this.Visit(node.Body);
            return node;
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            // Not and Negate open a bracket that the second switch closes after the operand;
            // Convert and Quote add no SQL, so casts vanish. For example, !x.Active gives
            // "Not(T.[ACTIVE])".
            switch (node.NodeType)
            {
                case ExpressionType.Not:
                    this.Out("Not(");
                    break;
                case ExpressionType.Convert:
                    break;

                case ExpressionType.Quote:
                    break;
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                    this.Out("-(");
                    break;
                default:
                    throw new NotSupportedException("不支持的运算：" + node.NodeType);
            }
            this.Visit(node.Operand);
            switch (node.NodeType)
            {

                case ExpressionType.Convert:
                    break;
                case ExpressionType.Quote:
                    break;
                default:
                    this.Out(")");
                    break;
            }

            return node;
        }

        /// <summary>
        /// 对Linq中SLQ函数的支持
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            switch (node.Method.Name)
            {
                // String tests become LIKE with the wildcard added to the parameter value, not the
                // SQL text: x.Name.StartsWith("ab") gives "T.[NAME] Like @P0" with @P0 = "ab%".
                // Any unlisted method name throws NotSupportedException.
                case "StartsWith":
                    this.Visit(node.Object);
                    Out(" Like ");
                    VisitProperty(node, "", "%");
                    break;
                // This guarded case must precede the plain "Contains" case. It catches
                // Enumerable.Contains(list, x.Id), where Object is null and the item is
                // Arguments[1], and list.Contains(x.Id), where Object is the list and the item is
                // Arguments[0]. Each element becomes its own parameter, giving for example "T.[ID]
                // IN (@P0,@P1)"; an empty collection yields "IN ()".
                case "Contains" when node.Object == null || node.Object.Type != typeof(string):
                    // 集合的Contains是成员测试：元素 IN (集合中的各个值)
                    this.Visit(node.Object == null ? node.Arguments[1] : node.Arguments[0]);
                    Out(" IN (");
                    string comma = "";
                    foreach (object item in (System.Collections.IEnumerable)new ValueVisitor().GetMemberValue(node.Object ?? node.Arguments[0]))
                    {
                        string n = this.GetParamerName();
                        Out(comma + n);
                        _Args.Arguments[n] = item;
                        comma = ",";
                    }
                    Out(")");
                    break;
                case "Contains":
                    this.Visit(node.Object);
                    Out(" Like ");
                    VisitProperty(node, "%", "%");
                    break;
                case "EndsWith":
                    this.Visit(node.Object);
                    Out(" Like ");
                    VisitProperty(node, "%", "");
                    break;
                default:
                    throw new NotSupportedException("不支持的查询函数：" + node.Method.Name);
            }
            return node;
        }

        private void VisitProperty(MethodCallExpression node, string prefix, string suffix)
        {
            ValueVisitor v = new ValueVisitor();
            string n = this.GetParamerName();
            Out(n);
            // The argument's value is turned into text with ToString before the wildcards are
            // added, so a non-string argument is matched by its string form.
            _Args.Arguments[n] = prefix + v.GetMemberValue(node.Arguments[0]).ToString() + suffix;
        }

        #endregion
    }
}
