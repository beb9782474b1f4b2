/*
 * Turns a chain of LINQ operators into one SQL Server SELECT and runs it. Each
 * CreateQuery<TElement> call handles only the outermost method call of its expression and stores
 * what it means in provider fields: Where, Select and Join arguments parsed by visitors, ORDER BY
 * text, TOP text, or paging numbers. Execute<TResult> then builds the statement from those fields
 * with GetSql, binds the Where values as parameters, and copies each row onto a new TResult
 * through PropertyMap setters. The filled list is stored in Result rather than returned. All
 * operators must therefore be applied before enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data.Common;
using System.Reflection;
using Obmetra.FrameWork7.Services.ORM;
using Obmetra.FrameWork7.ORM.Linq;
namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// One instance holds the state of a single query. A chain that starts from the root query gets
    /// an instance of its own, so it starts from empty state.
    /// </summary>
    public class QueryProvider : IQueryProvider
    {
        /// <summary>
        /// Holds the whole clause including its keyword, e.g. " Order By T.[A] ASC ". An empty
        /// string means no ordering. When paging, the same text goes inside ROW_NUMBER() OVER.
        /// </summary>
        private string _orderBySql = "";
        /// <summary>
        /// Set by Take as " TOP n ". Only the non-paged form of GetSql uses it.
        /// </summary>
        private string _topSql = "";
        /// <summary>
        /// Set to true by Page, together with _rowCount (page size) and _pageNumber (1-based page
        /// index). Once true, it switches GetSql to the ROW_NUMBER form.
        /// </summary>
        private bool _isPage = false;
        private int _rowCount;
        private int _pageNumber;
        /// <summary>
        /// These stay null until the matching operator is seen. GetSql and GetPropertyMaps test
        /// them for null to fall back to the entity's own columns and table.
        /// </summary>
        private JoinArgs _joinArgs = null;
        private WhereArgs _whereArgs = null;
        private SelectArgs _selectArgs = null;
        private Expression _expression;
        /// <summary>
        /// Created with this provider and told the table type of every element type that passes
        /// through CreateQuery&lt;TElement&gt;.
        /// </summary>
        protected LinqContext Context;
        // 用于获得与ORM框架对应数据库的参数
        internal IDbProvider DbProvider { get; set; }

        /// <summary>
        /// 查询执行后得到的结果集合
        /// </summary>
        public object Result { get; set; }

        #region QueryProvider构造函数

        public QueryProvider()
        {
            Context = new LinqContext(this);
        }

        #endregion

        /// <summary>
        /// Set to false once a Join has been parsed.
        /// </summary>
        private bool _isSingle = true;

        /// <summary>
        /// 得到对应的SQL语句
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetSql(Type type)
        {
            // Builds either SELECT [TOP n] columns FROM source [WHERE ...] [ORDER BY ...], or,
            // when paging, wraps the same inner select with a row number in a derived table and
            // keeps one range of rows.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ");
            // The paging form is SELECT * FROM (SELECT columns, row_number() over (order) as
            // rownumber FROM source WHERE ...) as temp where rownumber between first and last
            // order by rownumber. SQL Server needs an ORDER BY inside OVER, so an OrderBy must
            // have been applied.
            if (_isPage)
            {
                sql.Append("*");
                sql.Append(" FROM ( SELECT ");
                // Column list rules: with no Select, every mapped column of the entity is written
                // as Table.[Field]. A Select that produced SQL text uses that text. A Select made
                // only of whole joined tables writes Table.* for each of them.
                if (_selectArgs == null)
                {
                    EntityMap map = EntityMapCommon.GetEntityMap(type);
                    foreach (KeyValuePair<string, PropertyMap> kv in map.PropertyMap)
                    {
                        sql.Append(" ");
                        sql.Append(map.TableName);
                        sql.Append(".[");
                        sql.Append(kv.Value.FieldName);
                        sql.Append("] ,");
                    }
                    // Removes the comma left by the last loop pass, so " T.[A] , T.[B] ," becomes
                    // " T.[A] , T.[B] ".
                    sql.Remove(sql.Length - 1, 1);
                }
                else
                {
                    if (string.IsNullOrEmpty(_selectArgs.Sql))
                    {
                        if (_selectArgs.AnonymousMembers.Count == 0)
                        {
                            EntityMap map = EntityMapCommon.GetEntityMap(type);
                            foreach (KeyValuePair<string, PropertyMap> kv in map.PropertyMap)
                            {
                                sql.Append(" ");
                                sql.Append(map.TableName);
                                sql.Append(".[");
                                sql.Append(kv.Value.FieldName);
                                sql.Append("] ,");
                            }
                            sql.Remove(sql.Length - 1, 1);
                        }
                        else
                        {
                            // A projected member whose name matches a key in the join's table list
                            // adds that table's TableName.*. Members with other names add nothing.
                            foreach (MemberInfo member in _selectArgs.AnonymousMembers)
                            {
                                // This relies on an earlier Join having set _joinArgs.
                                if (_joinArgs.TableList.ContainsKey(member.Name))
                                {
                                    sql.Append(_joinArgs.TableList[member.Name].TableName);
                                    sql.Append(".* ,");
                                }
                            }
                            sql.Remove(sql.Length - 1, 1);
                        }
                    }
                    else
                    {
                        sql.Append(_selectArgs.Sql);
                    }
                }
                // The ORDER BY text sits inside OVER(...), so the numbering follows the requested
                // order; the outer query orders the page by that number.
                sql.Append(",row_number() over (");
                sql.Append(_orderBySql);
                sql.Append(")as rownumber ");
                sql.Append(" FROM ");
                // FROM source: the join's SQL when a Join was parsed. Otherwise it is the mapped
                // table of the entity type. After a Select with a Where, the table comes from the
                // Where's ReturnType, because type is then the projected result type; after a
                // Select alone, from the entity that the Select reads.
                if (_joinArgs == null)
                {
                    if (_selectArgs == null)
                    {
                        EntityMap map = EntityMapCommon.GetEntityMap(type);
                        sql.Append(map.TableName);
                    }
                    else
                    {
                        if(_whereArgs!=null)
                        {
                            EntityMap map = EntityMapCommon.GetEntityMap(_whereArgs.ReturnType);
                            sql.Append(map.TableName);
                        }
                        else
                        {
                            EntityMap map = EntityMapCommon.GetEntityMap(_selectArgs.Type);
                            sql.Append(map.TableName);
                        }
                    }
                }
                else
                {
                    sql.Append(_joinArgs.Sql);
                }
                if (_whereArgs != null)
                {
                    // An unset NullWhereValue means Sql holds a real condition. false means the
                    // condition is always false, so WHERE 1=2 matches nothing. true writes no
                    // WHERE, so every row matches.
                    if (!_whereArgs.NullWhereValue.HasValue)
                    {
                        sql.Append(" WHERE ");
                        sql.Append(_whereArgs.Sql);
                    }
                    else
                    {
                        if (_whereArgs.NullWhereValue == false)
                        {
                            sql.Append(" WHERE 1=2 ");
                        }
                    }
                }
                // Row numbers start at 1. For _rowCount 10 and _pageNumber 3 the range is
                // (3-1)*10+1 = 21 through 10*3 = 30.
                sql.Append(") as temp  where rownumber between ");
                sql.Append((_pageNumber - 1) * _rowCount + 1);
                sql.Append(" and ");
                sql.Append((_rowCount * _pageNumber));
                sql.Append(" order by rownumber");
            }
            else
            {
                // Non-paged form: the TOP text, empty unless Take was seen, comes straight after
                // SELECT, e.g. "SELECT  TOP 5  T.[A] ,...".
                sql.Append(_topSql);
                // Same column-list rules as the paging branch above.
                if (_selectArgs == null)
                {
                    EntityMap map = EntityMapCommon.GetEntityMap(type);
                    foreach (KeyValuePair<string, PropertyMap> kv in map.PropertyMap)
                    {
                        sql.Append(" ");
                        sql.Append(map.TableName);
                        sql.Append(".[");
                        sql.Append(kv.Value.FieldName);
                        sql.Append("] ,");
                    }
                    sql.Remove(sql.Length - 1, 1);
                }
                else
                {
                    if (string.IsNullOrEmpty(_selectArgs.Sql))
                    {
                        if (_selectArgs.AnonymousMembers.Count == 0)
                        {
                            EntityMap map = EntityMapCommon.GetEntityMap(type);
                            foreach (KeyValuePair<string, PropertyMap> kv in map.PropertyMap)
                            {
                                sql.Append(" ");
                                sql.Append(map.TableName);
                                sql.Append(".[");
                                sql.Append(kv.Value.FieldName);
                                sql.Append("] ,");
                            }
                            sql.Remove(sql.Length - 1, 1);
                        }
                        else
                        {
                            foreach (MemberInfo member in _selectArgs.AnonymousMembers)
                            {
                                if (_joinArgs.TableList.ContainsKey(member.Name))
                                {
                                    sql.Append(_joinArgs.TableList[member.Name].TableName);
                                    sql.Append(".* ,");
                                }
                            }
                            sql.Remove(sql.Length - 1, 1);
                        }
                    }
                    else
                    {
                        sql.Append(_selectArgs.Sql);
                    }
                }
                sql.Append(" FROM ");
                // Same FROM source rules as the paging branch.
                if (_joinArgs == null)
                {
                    if (_selectArgs == null)
                    {
                        EntityMap map = EntityMapCommon.GetEntityMap(type);
                        sql.Append(map.TableName);
                    }
                    else
                    {
                        if (_whereArgs != null)
                        {
                            EntityMap map = EntityMapCommon.GetEntityMap(_whereArgs.ReturnType);
                            sql.Append(map.TableName);
                        }
                        else
                        {
                            EntityMap map = EntityMapCommon.GetEntityMap(_selectArgs.Type);
                            sql.Append(map.TableName);
                        }
                    }
                }
                else
                {
                    sql.Append(_joinArgs.Sql);
                }
                // Same WHERE rules as the paging branch.
                if (_whereArgs != null)
                {
                    if (!_whereArgs.NullWhereValue.HasValue)
                    {
                        sql.Append(" WHERE ");
                        sql.Append(_whereArgs.Sql);
                    }
                    else
                    {
                        if (_whereArgs.NullWhereValue == false)
                        {
                            sql.Append(" WHERE 1=2 ");
                        }
                    }
                }

                // In this form ORDER BY goes last. It is an empty string when no ordering was
                // requested.
                sql.Append(_orderBySql);

            }

            return sql.ToString();
        }

        /// <summary>
        /// Non-generic entry point that hands the expression to CreateQuery&lt;TElement&gt; through
        /// reflection. It rethrows the inner exception of a TargetInvocationException so callers
        /// see the generic method's own exception type.
        /// </summary>
        public IQueryable CreateQuery(Expression expression)
        {
            Type queryType;
            try
            {
                // The element type is T of the IQueryable<T> that the expression gives, and the
                // generic CreateQuery parses the call as it does any operator's.
                queryType = new[] { expression.Type }.Concat(expression.Type.GetInterfaces())
                    .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IQueryable<>));
                return (IQueryable)GetType().GetMethods().First(m => m.Name == "CreateQuery" && m.IsGenericMethod)
                    .MakeGenericMethod(queryType.GetGenericArguments()[0]).Invoke(this, new object[] { expression });
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                throw tie.InnerException;
            }
        }

        /// <summary>
        /// 创建TElement对象类型的查询
        /// </summary>
        /// <typeparam name="TElement"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            // An operator applied to the root query itself starts a new chain on a provider of its
            // own, so no state of an earlier chain reaches it.
            if (expression is MethodCallExpression call && call.Arguments[0] is ConstantExpression source
                && (source.Value as IQueryable)?.Provider == this)
            {
                return new QueryProvider { DbProvider = DbProvider }.CreateQuery<TElement>(expression);
            }
            // Registers table types with Context: every generic argument when the element type is
            // generic, or the type itself when it is a class. Value types register nothing.
            Type t = typeof(TElement);
            if (t.IsGenericType)
            {
                foreach (Type _type in t.GetGenericArguments())
                {
                    Context.SetTableType(_type);
                }
            }
            else if (t.IsClass)
            {
                Context.SetTableType(t);
            }

            //支持方法调用表达式
            if (expression.NodeType == ExpressionType.Call)
            {
                // Queryable calls CreateQuery once per operator, with the newest call on top. A
                // chain such as Where(...).OrderBy(...) therefore arrives here twice, and each
                // call is handled on its own arrival.
                var me = (expression as MethodCallExpression);
                var methodName = me.Method.Name;

                // OrderBy, OrderByDescending, Take and Page replace earlier state. Where, ThenBy,
                // ThenByDescending, Select and Join add to it. Operators not listed change nothing
                // in the SQL.
                switch (methodName)
                {
                    case "Join":
                        JoinSentence(me);
                        break;
                    case "Select":
                        SelectSentence(me);
                        break;
                    case "Where":
                        WhereSentence(me);
                        break;
                    case "OrderBy":
                        OrderBySentence(me);
                        break;
                    case "OrderByDescending":
                        OrderByDescendingSentence(me);
                        break;
                    case "ThenBy":
                        ThenBySentence(me);
                        break;
                    case "ThenByDescending":
                        ThenByDescendingSentence(me);
                        break;
                    case "GroupBy":
                        GroupBySentence(me);
                        break;
                    case "Take":
                        TakeSentence(me);
                        break;
                    case "Page":
                        PageSentence(me);
                        break;
                    default:
                        break;
                }
            }

            // The new Query shares this provider, so everything gathered here is used when it is
            // enumerated.
            return new Query<TElement>(this, expression);
        }

        /// <summary>
        /// Returns the SQL text built for typeof(object) instead of running it.
        /// </summary>
        public object Execute(Expression expression)
        {
            return GetSql(typeof(Object));
        }

        /// <summary>
        /// 得到类中的成员的映射集合,如果当前Result已经赋值则操作//的结果再返回
        /// 否则返回类中有直接映射的成员的集合
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private IEnumerable<PropertyMap> GetPropertyMaps(Type type)
        {
            // Must pick the same columns that GetSql selected, because each FieldName is looked up
            // by name in the reader. The choices are all mapped properties of type, the mapped
            // properties of a joined table's type, or one built map per selected field.
            if (_selectArgs == null)
            {
                EntityMap map = EntityMapCommon.GetEntityMap(type);
                return map.PropertyMap.Values;
            }
            else
            {
                if (string.IsNullOrEmpty(_selectArgs.Sql))
                {
                    if (_selectArgs.AnonymousMembers.Count == 0)
                    {
                        EntityMap map = EntityMapCommon.GetEntityMap(type);
                        return map.PropertyMap.Values;
                    }
                    else
                    {
                        // Returns at the first member that names a join table, so only that
                        // table's properties are copied into the result object.
                        foreach (MemberInfo member in _selectArgs.AnonymousMembers)
                        {
                            if (_joinArgs.TableList.ContainsKey(member.Name))
                            {
                                //执行Join语句后的Select语句
                                EntityMap map = EntityMapCommon.GetEntityMap(_joinArgs.TableList[member.Name].Type);
                                return map.PropertyMap.Values;
                            }
                        }
                    }
                }
                else
                {
                    // Builds maps on the fly. FieldName is the selected field name, and Set calls
                    // the set_ accessor of a property on type with the same name as the assigned
                    // member. The result type must therefore have a settable property for every
                    // assigned member.
                    List<PropertyMap> list = new List<PropertyMap>();
                    foreach (KeyValuePair<string, MemberInfo> kv in _selectArgs.ExistMembers)
                    {
                        PropertyMap map = new PropertyMap();
                        map.FieldName = kv.Key;
                        map.FieldType = FieldType.Null;
                        map.Set = EntityMapCommon.CreateSetAction(type.GetMethod(string.Format("set_{0}", kv.Value.Name)), type);
                        list.Add(map);
                    }
                    return list;
                }
            }
            // Reached only when there are projected members but none of them names a join table.
            return null;
        }
        /// <summary>
        /// Query对象迭代时调用此方法得到集合
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        public TResult Execute<TResult>(Expression expression)
        {
            if (expression == null)
                throw new ArgumentNullException("expression");

            _expression = expression;

            //构建查询sql语句并构建对应的Command对象
            string sql = GetSql(typeof(TResult));

            List<TResult> list = new List<TResult>();
            // DbProvider must be set before enumeration, because the command and its connection
            // come from it.
            DbCommand command = DalCommon.CreateCommand(DbProvider as DbProvider);
            command.CommandText = sql;
            // Each Where value becomes a named parameter. Its name is the key the where visitor
            // stored, which must match the placeholder in _whereArgs.Sql.
            if (_whereArgs != null)
            {
                foreach (var v in _whereArgs.Arguments)
                {
                    var param = command.CreateParameter();
                    param.ParameterName = v.Key;
                    param.Value = v.Value;
                    command.Parameters.Add(param);
                }
            }

            // For each row, all values are read into an array once and a TResult is made through
            // its parameterless constructor. Each mapped field is then found by name with
            // GetOrdinal, which throws if the column is absent. DBNull values are skipped, so
            // those properties keep their defaults.
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    object obj = Activator.CreateInstance(typeof(TResult));
                    int index;
                    foreach (PropertyMap map in GetPropertyMaps(typeof(TResult)))
                    {
                        index = reader.GetOrdinal(map.FieldName);
                        if (values[index] != DBNull.Value)
                            map.Set(obj, values[index]);
                    }
                    list.Add((TResult)obj);
                }
            }
            // The rows can only be reached through Result. The return value is always
            // default(TResult).
            Result = list;
            return default(TResult);
        }


        #region  Join函数的调用表达式遍历
        private void JoinSentence(MethodCallExpression expression)
        {
            JoinVisitor visitor = new JoinVisitor();
            // The first Join creates the arguments. Later joins reuse the same object with the new
            // call, so tables gathered earlier stay in it.
            if (_joinArgs == null)
            {
                _joinArgs = new JoinArgs(expression);
            }
            else
            {
                _joinArgs.Exp = expression;
            }
            visitor.Resolve(this, _joinArgs);
            _isSingle = false;
        }
        #endregion

        #region  Select函数的调用表达式遍历
        private void SelectSentence(MethodCallExpression expression)
        {
            SelectVisitor visitor = new SelectVisitor();
            // Reusing the args matters because SelectVisitor appends to Sql, so the column text of
            // repeated Selects is concatenated.
            if (_selectArgs == null)
            {
                _selectArgs = new SelectArgs(expression);
            }
            else
            {
                _selectArgs.Exp = expression;
            }
            visitor.Resolve(this, _selectArgs);
        }
        #endregion

        #region  Where函数的调用表达式遍历
        private void WhereSentence(MethodCallExpression expression)
        {
            WhereVisitor visitor = new WhereVisitor();
            // Later Where calls reuse the same args, so the visitor ANDs their conditions and
            // numbers their parameters on from the earlier ones.
            if (_whereArgs == null)
            {
                _whereArgs = new WhereArgs(expression);
            }
            else
            {
                _whereArgs.Exp = expression;
            }
            visitor.Resolve(this, _whereArgs);
        }
        #endregion

        #region  OrderBy函数的调用表达式遍历
        private void OrderBySentence(MethodCallExpression expression)
        {
            OrderByVisitor visitor = new OrderByVisitor();
            SqlExpressionArgs args = new SqlExpressionArgs(expression);
            visitor.Resolve(this, args);
            // Replaces any earlier ordering. A resolved column T.[Name] gives " Order By T.[Name]
            // ASC ".
            _orderBySql = " Order By " + args.Sql + " ASC ";
        }
        #endregion

        #region  OrderByDescending函数的调用表达式遍历
        private void OrderByDescendingSentence(MethodCallExpression expression)
        {
            OrderByVisitor visitor = new OrderByVisitor();
            SqlExpressionArgs args = new SqlExpressionArgs(expression);
            visitor.Resolve(this, args);
            _orderBySql = " Order By " + args.Sql + " DESC ";
        }
        #endregion

        #region  ThenBy函数的调用表达式遍历
        private void ThenBySentence(MethodCallExpression expression)
        {
            OrderByVisitor visitor = new OrderByVisitor();
            SqlExpressionArgs args = new SqlExpressionArgs(expression);
            visitor.Resolve(this, args);
            // Appends to the existing clause, e.g. " Order By T.[A] ASC  , T.[B] ASC ". This needs
            // an earlier OrderBy or OrderByDescending to supply the keyword.
            _orderBySql += " , " + args.Sql + " ASC ";
        }
        #endregion

        #region  ThenByDescending函数的调用表达式遍历
        private void ThenByDescendingSentence(MethodCallExpression expression)
        {
            OrderByVisitor visitor = new OrderByVisitor();
            SqlExpressionArgs args = new SqlExpressionArgs(expression);
            visitor.Resolve(this, args);
            _orderBySql += " , " + args.Sql + " DESC ";
        }
        #endregion

        #region  Take函数的调用表达式遍历
        private void TakeSentence(MethodCallExpression expression)
        {
            ValueVisitor visitor = new ValueVisitor();
            // Arguments[1] is the count. ValueVisitor evaluates it whether it is a literal or a
            // captured variable, so Take(5) gives " TOP 5 ".
            _topSql = " TOP " + visitor.GetMemberValue(expression.Arguments[1]) + " ";
        }
        #endregion

        #region  Page函数的调用表达式遍历
        private void PageSentence(MethodCallExpression expression)
        {
            // Arguments[1] is the page size and Arguments[2] the 1-based page number. Both must
            // evaluate to int for the casts to succeed.
            _isPage = true;
            ValueVisitor visitor = new ValueVisitor();
            _rowCount = (int)visitor.GetMemberValue(expression.Arguments[1]);
            _pageNumber = (int)visitor.GetMemberValue(expression.Arguments[2]);
        }
        #endregion

        #region  GroupBy函数的调用表达式遍历
        private void GroupBySentence(MethodCallExpression expression)
        {
        }
        #endregion
    }
}
