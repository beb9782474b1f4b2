/*
 * Translates a lambda predicate into a SQL condition string plus a dictionary of named parameter
 * values. Build records the lambda's parameters, passes the tree through PartialEvaluator, then
 * walks the result. Each visit override pushes the SQL text for its node onto a shared stack, and
 * composite nodes pop their children's text and push one combined string. After the walk, the top
 * entry is the whole condition. Columns get the table alias at the same position as their lambda
 * parameter, and each non-null value becomes a numbered parameter.
 */
namespace Obmetra.FrameWork7.ORM.Linq
{
    using Obmetra.FrameWork7.Services.ORM;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;

    /// <summary>
    /// 实现类，实体框架比传统指针查询增加的扩展系统，本类是亮点。
    /// </summary>
    public class ConditionBuilder : ExpressionVisitor, IBuilder
    {
        /// <summary>
        /// 条件连接类
        /// </summary>
        private Stack<string> _conditionParts = new Stack<string>();

        /// <summary>
        /// 开始参数号
        /// </summary>
        private int StartArgNo { get; set; }
        private ComandInfo Cmdinfo;
        private ProviderInfo Proinfo;
        /// <summary>
        /// 参数集合
        /// </summary>
        private Dictionary<string, object> Arguments { get; set; }
        /// <summary>
        /// 表别名，依次对应Lambda表达式的各个参数
        /// </summary>
        private string[] mTableNames;
        /// <summary>
        /// Stays empty unless Build receives a LambdaExpression, and while it is empty no column
        /// gets an alias prefix.
        /// </summary>
        private IList<ParameterExpression> mParameters = new List<ParameterExpression>();
        /// <summary>
        /// 条件构造函数
        /// </summary>
        /// <param name="pinfo"></param>
        /// <param name="startArgNo"></param>
        /// <param name="tablenames"></param>
        public ConditionBuilder(ProviderInfo pinfo, int startArgNo, params string[] tablenames)
        {
            Arguments = new Dictionary<string, object>();
            StartArgNo = startArgNo;
            Proinfo = pinfo;
            Cmdinfo = ProviderCommon.GetComandInfo(pinfo);
            mTableNames = tablenames;
        }
        #region IBuilder 成员
        public BuildResult Build(Expression expression)
        {
            if (expression is LambdaExpression)
            {
                mParameters = ((LambdaExpression)expression).Parameters;
            }
            PartialEvaluator evaluator = new PartialEvaluator();
            Expression evaluatedExp = evaluator.Eval(expression);

            this.Visit(evaluatedExp);
            // An expression that pushes nothing gives a null ResultString.
            var resultString = _conditionParts.Count > 0 ? _conditionParts.Pop() : null;
            return new BuildResult { ResultString = resultString, Arguments = Arguments };
        }
        #endregion IBuilder 成员
        #region 重载ORM类型的构造器方法
        /// <summary>
        /// 绑定查询
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        protected override Expression VisitBinary(BinaryExpression b)
        {
            if (b == null)
            {
                return b;
            }
            var op = ExpressionTypeCast(b.NodeType);
            Visit(b.Left); Visit(b.Right);

            var right = _conditionParts.Pop();
            var left = _conditionParts.Pop();
            //转换条件>=,Like这样
            if (right == "null")
            {
                if (op == "=")
                    op = "IS";
                else if (op == "<>")
                    op = "IS NOT";
            }
            // Every binary node is wrapped in parentheses, so x.A > 1 && x.B < 2 nests as ((A >
            // p0) AND (B < p1)) in formatted form, and the tree's grouping carries over.
            string condition = String.Format("({0} {1} {2})", left, op, right);
            _conditionParts.Push(condition);
            return b;
        }
        /// <summary>
        /// 实现表达式解析器
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitMember(MemberExpression node)
        {
            // A member access on a captured variable renders as value(...) in its string form, so
            // such members are evaluated now and sent as parameters; any other member is treated
            // as a column of a lambda parameter.
            if (!node.ToString().StartsWith("value("))
            {
                _conditionParts.Push(GetTableName(node.Expression) + DalCommon.GetFormatField(Cmdinfo, node.Member.Name));
            }
            else
            {
                // Compiles and invokes a parameterless lambda to read the member's current value;
                // this runs once per occurrence, so a variable used twice becomes two parameters.
                object value = Expression.Lambda(node).Compile().DynamicInvoke();
                if (value == null)
                {
                    _conditionParts.Push("null");
                }
                else
                {
                    // Example with StartArgNo 3: the name is formatted from p3 and the counter
                    // moves to 4, so the next value uses p4.
                    string para = DalCommon.GetFormatPara(Cmdinfo, "p" + StartArgNo.ToString());
                    StartArgNo++;
                    Arguments.Add(para, value);
                    _conditionParts.Push(para);
                }
            }
            return node;
        }
        /// <summary>
        /// 实现常量解析
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        protected override Expression VisitConstant(ConstantExpression c)
        {
            // A null constant is written as the literal null so VisitBinary can switch = to IS;
            // any other constant gets a fresh parameter, even when it equals an earlier one.
            if (c.Value == null)
            {
                _conditionParts.Push("null");
            }
            else
            {
                String para = DalCommon.GetFormatPara(Cmdinfo, "p" + StartArgNo.ToString());
                StartArgNo++;
                Arguments.Add(para, c.Value);
                _conditionParts.Push(para);
            }
            return c;
        }
        /// <summary>
        /// 实现数组解析
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitNewArray(NewArrayExpression node)
        {
            StringBuilder sb = new StringBuilder();

            // Each element's fragment is popped right after it is pushed and joined, so a
            // three-element array gives p0,p1,p2 in formatted form.
            foreach (Expression expression in node.Expressions)
            {
                Visit(expression);
                sb.Append(_conditionParts.Pop()).Append(",");
            }

            // Drops the trailing comma; for an empty array the length is 0, so ToString(0, -1)
            // throws ArgumentOutOfRangeException.
            _conditionParts.Push(sb.ToString(0, sb.Length - 1));

            return node;
        }
        /// <summary>
        /// 实现函数的调用
        /// </summary>
        /// <param name="mce"></param>
        /// <returns></returns>
        protected override Expression VisitMethodCall(MethodCallExpression mce)
        {
            // 只有QueryExtensions中的条件函数能转换为SQL
            if (mce.Method.DeclaringType != typeof(QueryExtensions))
            {
                // A call to any method not declared on QueryExtensions stops translation,
                // including ordinary string or LINQ methods.
                throw new NotSupportedException("不支持的查询函数：" + mce.Method.Name);
            }
            // The first argument is the extended column (the this parameter of the extension
            // method); the second holds the value or values.
            Visit(mce.Arguments[0]);
            Expression items = mce.Arguments[1];
            // An array held in a constant is rebuilt as an array initializer of constants, so
            // VisitNewArray gives each element its own parameter; {3, 5} becomes two comma-joined
            // parameters.
            if (items is ConstantExpression array && array.Value is Array)
            {
                // 数组变量（如 x.Id.In(ids)）按数组字面量处理，每个元素各作一个参数
                Type itemType = array.Type.GetElementType();
                items = Expression.NewArrayInit(itemType, ((Array)array.Value).Cast<object>().Select(v => Expression.Constant(v, itemType)));
            }
            Visit(items);
            string right = _conditionParts.Pop();
            var left = _conditionParts.Pop();
            // 错误参数处理
            IEnumerable<string> keyList = Arguments.Keys.Where(t => t == right);
            foreach (var key in keyList) {
                string argValue = System.Convert.ToString(Arguments[key]);
                if (string.IsNullOrWhiteSpace(argValue)) {
                    throw new System.ApplicationException("查询解析器错误：空字符串不能作为like、notlike、in、 between等函数的参数");
                }
            }
            //转换
            if (mce.Method.Name == "LeftLike")
            {
                // The wildcards are concatenated in SQL with +, so the parameter value itself
                // carries no % characters.
                _conditionParts.Push(String.Format("({0} LIKE '%'+{1})", left, right));
            }
            if (mce.Method.Name == "RightLike")
            {
                _conditionParts.Push(String.Format("({0} LIKE {1}+'%')", left, right));
            }
            if (mce.Method.Name == "Like")
            {
                _conditionParts.Push(String.Format("({0} LIKE '%'+{1}+'%')", left, right));
            }
            if (mce.Method.Name == "NotLike")
            {
                _conditionParts.Push(String.Format("({0} NOT LIKE '%'+{1}+'%')", left, right));
            }
            if (mce.Method.Name == "In")
            {
                _conditionParts.Push(String.Format("{0} IN ({1})", left, right));
            }
            if (mce.Method.Name == "NotIn")
            {
                _conditionParts.Push(String.Format("{0} NOT IN ({1})", left, right));
            }
            if (mce.Method.Name == "Between")
            {
                // The upper bound is visited only after the first two fragments are popped, so its
                // fragment is the only one on top.
                Visit(mce.Arguments[2]);
                string end = _conditionParts.Pop();
                _conditionParts.Push(String.Format("{0} BETWEEN {1} AND {2}"
                    , left, right, end
                ));
            }
            return mce;
        }
        /// <summary>
        /// 实现一元运算
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        protected override Expression VisitUnary(UnaryExpression u)
        {
            if (u == null)
            {
                return u;
            }
            // A unary node adds no SQL of its own: its operand's fragment stays on the stack, so a
            // Convert around a column or value passes through. The node is rebuilt only when
            // visiting replaced the operand.
            Expression operand = Visit(u.Operand);
            if (!ReferenceEquals(operand, u.Operand))
            {
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            }
            return u;
        }
        #endregion 重载ORM类型的构造器方法
       
        #region 条件解析核心方法
        /// <summary>
        /// 成员所属参数对应的表别名加点号，没有别名时为空
        /// </summary>
        private string GetTableName(Expression exp)
        {
            // If the member's owner is not a ParameterExpression, the cast gives null, IndexOf
            // returns -1 and no prefix is added. With names a and b, y.Id in (x, y) => ... gets b.
            // in front.
            int index = mParameters.IndexOf(exp as ParameterExpression);
            if (index < 0 || index >= mTableNames.Length || string.IsNullOrWhiteSpace(mTableNames[index]))
            {
                return string.Empty;
            }
            return mTableNames[index] + ".";
        }
        private string ExpressionTypeCast(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    return " AND ";
                case ExpressionType.Equal:
                    return "=";
                case ExpressionType.GreaterThan:
                    return ">";
                case ExpressionType.GreaterThanOrEqual:
                    return ">=";
                case ExpressionType.LessThan:
                    return "<";
                case ExpressionType.LessThanOrEqual:
                    return "<=";
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return " OR ";
                case ExpressionType.NotEqual:
                    return "<>";
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                    return "+";
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    return "-";
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                    return "*";
                case ExpressionType.Divide:
                    return "/";
                default:
                    return null;
            }
        }
        #endregion 条件解析核心方法
    }
}
