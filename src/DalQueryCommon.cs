/*
 * Gathers the parts of an update or filtered, ordered query on entity T into a QueryResult without
 * running anything. Update copies the values from an update builder into UpdateArguments. Where
 * appends AND-joined condition text and creates one typed DbParameter per argument. OrderBy
 * appends comma-separated ordering terms. All builders come from BuilderFactory for the provider
 * info. The joined forms qualify columns with a table name, which defaults to T's class name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Common;
using Obmetra.FrameWork7.Services.ORM;
using Obmetra.FrameWork7.ORM.Linq;
using DbParameter = System.Data.Common.DbParameter;

namespace Obmetra.FrameWork7.ORM
{
    internal class DalQueryCommon<T> : IDisposable
    {
        private ProviderInfo _proinfo;
        private ComandInfo _cmdinfo;
        private DbProviderFactory _factory;
        private QueryResult _QueryResult;
        private string mTableName;
        private IDictionary<string, Func<string>> mTableNames = new Dictionary<string, Func<string>>();
        public DalQueryCommon(ProviderInfo info)
        {
            _proinfo = info;
            _cmdinfo = ProviderCommon.GetComandInfo(info);
            _factory = ProviderCommon.GetDbProviderFactory(info);
            _QueryResult = new QueryResult();
            // T's short class name is the default qualifier when a joined Where or OrderBy passes
            // no table name.
            mTableName = typeof(T).Name;
            mTableNames.Add(mTableName, null);
        }

        internal QueryResult QueryResult
        {
            get { return _QueryResult; }
        }

        /// <summary>
        /// After this, QueryResult returns null and the other members can no longer be used.
        /// </summary>
        public void Dispose()
        {
            _cmdinfo = null;
            _factory = null;
            _QueryResult = null;
            mTableNames.Clear();
            mTableNames = null;
        }


        public void Update<TResult>(Expression<Func<T, TResult>> exp) where TResult : class
        {
            IBuilder builder = BuilderFactory.GetUpdateBuilder(_proinfo);
            BuildResult result = builder.Build(exp);
            // Dictionary.Add throws on a duplicate key, so each update value can be gathered only
            // once per query.
            foreach (string p in result.Arguments.Keys)
            {
                _QueryResult.UpdateArguments.Add(p, result.Arguments[p]);
            }
        }

        public void Where<TJoin>(Expression<Func<TJoin, bool>> exp, bool single = true, string tablename = null)
        {
            // Predicates whose body is a binary expression or a call of a condition helper such as
            // Like become SQL. Any other predicate is refused rather than dropped.
            if (exp.Body is BinaryExpression || exp.Body is MethodCallExpression)
            {
                BuildResult result = null;
                if (single)
                {
                    // The builder receives the number of parameters gathered so far. The single
                    // form serves one-table queries, and the other qualifies columns with
                    // tablename, or with T's name when tablename is null.
                    result = BuilderFactory.GetConditionBuilder(_proinfo, _QueryResult.Parameters.Count).Build(exp);
                }
                else
                {
                    result = BuilderFactory.GetConditionBuilder(_proinfo, _QueryResult.Parameters.Count, tablename ?? mTableName).Build(exp);
                }
                AddWhere(result);
            }
            else
            {
                throw new NotSupportedException("不支持的查询条件：" + exp.Body);
            }
        }

        /// <summary>
        /// Adds a two-table condition, each column qualified by the alias of the table that its
        /// lambda parameter stands for.
        /// </summary>
        public void Where<T1, T2>(Expression<Func<T1, T2, bool>> exp, string tablename1, string tablename2)
        {
            AddWhere(BuilderFactory.GetConditionBuilder(_proinfo, _QueryResult.Parameters.Count, tablename1, tablename2).Build(exp));
        }

        private void AddWhere(BuildResult result)
        {
            // Successive conditions are ANDed, so condition A and then condition B give "A AND
            // B".
            if (!string.IsNullOrEmpty(_QueryResult.WhereSql))
            {
                _QueryResult.WhereSql += " AND ";
            }
            _QueryResult.WhereSql += result.ResultString;
            foreach (string p in result.Arguments.Keys)
            {
                DbParameter param = _factory.CreateParameter();
                param.ParameterName = p;
                param.Value = result.Arguments[p];
                // The DbType comes from the runtime type of the value. A null argument value
                // throws at GetType().
                param.DbType = EntityMapCommon.GetDbType(param.Value.GetType());
                _QueryResult.Parameters.Add(param);
            }
        }

        public void OrderBy<TJoin>(Expression<Func<TJoin, object>> exp, OrderByDirection order, bool single = true, string tablename = null)
        {
            string s = null;
            if (single)
            {
                s = BuilderFactory.GetOrderByBuilder(order, _proinfo).Build(exp).ResultString;
            }
            else
            {
                s = BuilderFactory.GetOrderByBuilder(order, _proinfo, tablename ?? mTableName).Build(exp).ResultString;
            }

            // Empty results are skipped. Otherwise terms are comma-joined, so X and then Y give
            // "X,Y". IsNullOrWhiteSpace also covers the null starting value.
            if (!string.IsNullOrEmpty(s))
                _QueryResult.OrderBySql += string.Format("{0}{1}", string.IsNullOrWhiteSpace(_QueryResult.OrderBySql) ? "" : ",", s);
        }

        /// <summary>
        /// Each assignment of the member-init adds its source column, qualified by tablename or
        /// T's name, to the select list in the order written.
        /// </summary>
        public void Select<TJoin>(Expression<Func<TJoin, T>> exp, string tablename = null)
        {
            foreach (MemberAssignment assignment in ((MemberInitExpression)exp.Body).Bindings)
            {
                _QueryResult.SelectSql += (string.IsNullOrEmpty(_QueryResult.SelectSql) ? "" : ",") + (tablename ?? mTableName) + "."
                    + DalCommon.GetFormatField(_cmdinfo, new SelectBuilder().GetPropertyName(assignment.Expression));
            }
        }
    }
}
