/*
 * Builds a SELECT over T's table from lambda expressions, with optional joins, ordering, row
 * limit, paging, COUNT and no-lock hint. Select, Where and OrderBy calls forward to one
 * DalQueryCommon, which accumulates SQL fragments and parameters in its QueryResult. Join calls
 * create JoinQuery objects that add their ON parameters to that same list. GetSelectCommand
 * assembles the text only when a command is requested, so every condition and join added before
 * then is included. Each alias can be used once, and T's own type name is reserved for the main
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Obmetra.FrameWork7.ORM.Linq;
using System.Text;
using System.Data.Common;
using Obmetra.FrameWork7.Services.ORM;
using System.Data;

namespace Obmetra.FrameWork7.ORM
{
    public class LambdaQuery<T> : ILambdaQuery<T>
        where T:class
    {
        /// <summary>
        /// Collects SELECT, WHERE and ORDER BY fragments and the parameters for every part of the
        /// query, including join ON values.
        /// </summary>
        private DalQueryCommon<T> mQueryCommon;
        private ProviderInfo mProviderInfo;
        /// <summary>
        /// Call counter read only by ToString to choose which sample SQL to return.
        /// </summary>
        private int mIndex;
        /// <summary>
        /// Alias to join-SQL producer; T's own name is entered with a null producer so that no join
        /// can take the main table's alias.
        /// </summary>
        private IDictionary<string, Func<string>> mJoinSql = new Dictionary<string, Func<string>>();
        /// <summary>
        /// Alias to JoinQuery; its keys drive join rendering and its values are disposed with the
        /// query.
        /// </summary>
        private IDictionary<string, IDisposable> mJoinQuery = new Dictionary<string, IDisposable>();
        internal LambdaQuery(ProviderInfo info)
        {
            mQueryCommon = new DalQueryCommon<T>(info);
            mJoinSql.Add(typeof(T).Name,null);
            mProviderInfo = info;
        }
        internal DbCommand GetSelectCommand(DbProvider dp, bool nolock=false, int rowCount = 0, int pageNumber = 0, bool count = false)
        {
            QueryResult qr = mQueryCommon.QueryResult;
            // A row limit requires an ORDER BY fragment and a page number requires a positive row
            // count; both are checked before any SQL is built.
            if(rowCount>0&&string.IsNullOrWhiteSpace(qr.OrderBySql))
            {
                throw new ArgumentException("分页操作时必须指定排序字段","query");
            }
            if (pageNumber > 0 && rowCount<1)
            {
                throw new ArgumentException("分页操作时必须指定每页行数", "rowCount");
            }
            StringBuilder sb = new StringBuilder(2048);
            EntityMap em = EntityMapCommon.GetEntityMap(typeof(T)); 
            ComandInfo ci = ProviderCommon.GetComandInfo(mProviderInfo);
            DbCommand dc = DalCommon.CreateCommand(dp);
            // Encrypted entities get the provider's OpenKeySql placed before the statement.
            if (em.NeedEncrypt)
            {
                sb.Append(ci.OpenKeySql);
            }
            // From page 2 on SQL Server, the select is wrapped in a derived table so that rows can
            // be filtered by their ROW_NUMBER.
            if (pageNumber > 1 && mProviderInfo == ProviderInfo.SqlServer)
            {
                sb.Append("SELECT * FROM (");
            }
            sb.Append("SELECT ");
            // Page 0 or 1 with a row limit is a plain TOP n; later pages rely on RowNo instead.
            if (rowCount > 0 && pageNumber < 2)
            {
                sb.Append("TOP ").Append(rowCount).Append(" ");
            }
            if (count)
            {
                // COUNT(1) replaces the column list; Dal's count path passes 0 for both limits, so
                // no TOP or paging is mixed in.
                sb.Append("COUNT(1)");
            }
            else if (string.IsNullOrWhiteSpace(qr.SelectSql))
            {
                string str;
                int colIndex = 0;
                // The default column list follows PropertyMap.Values order, which Dal's positional
                // GetEntity relies on.
                foreach (PropertyMap pm in em.PropertyMap.Values)
                {
                    str = DalCommon.GetFormatField(ci, pm.FieldName);
                    sb.Append(colIndex > 0 ? "," : "").Append(str);
                    colIndex++;
                }
            }
            else
            {
                sb.Append(qr.SelectSql);
            }
            //添加查询参数
            for (int i = 0; i < qr.Parameters.Count; i++)
            {
                // The query's own parameter objects are attached here; callers clear the command's
                // parameters afterwards so the query can be reused.
                dc.Parameters.Add(qr.Parameters[i]);
            }
            //添加分页信息
            if (pageNumber > 1 && dp.ProviderInfo == ProviderInfo.SqlServer)
            {
                // ROW_NUMBER uses the query's ORDER BY fragment, so page membership follows the
                // same order the caller requested.
                sb.Append(",ROW_NUMBER() OVER (ORDER BY ").Append(qr.OrderBySql).Append(") AS RowNo");            
            }
            string noLock = nolock ? ci.NoLockSql : "";
            // The main table is always aliased as T's type name, the same name reserved in
            // mJoinSql.
            sb.Append(" FROM ").Append(em.TableName)
                .Append(noLock)
                .Append(" AS ").Append(typeof(T).Name).Append("\r");
            foreach (string key in mJoinQuery.Keys)
            {
                // Join producers run now rather than when the join was added, so ON conditions
                // supplied after LeftJoin, RightJoin or InnerJoin are included.
                sb.Append(mJoinSql[key]());
            }
            sb.Append(string.IsNullOrEmpty(qr.WhereSql) ? "" : " WHERE " + qr.WhereSql);
            if (pageNumber > 1)
            {
                if(dp.ProviderInfo == ProviderInfo.SqlServer)
                {
                    // E.g. rowCount 20, pageNumber 3 keeps RowNo BETWEEN 41 AND 60, ordered by
                    // RowNo.
                    sb.Append(") as temp where RowNo BETWEEN ").Append((pageNumber - 1) * rowCount + 1).Append(" AND ").Append(pageNumber * rowCount).Append(" ORDER BY RowNo");
                }
            }
            else if (!count && !string.IsNullOrWhiteSpace(qr.OrderBySql))
            {
                // ORDER BY is omitted for COUNT and for the paged form, whose ordering comes from
                // ROW_NUMBER.
                sb.Append(" ORDER BY ").Append(qr.OrderBySql);
            }
            dc.CommandText = sb.ToString();
            return dc;
        }
        /// <summary>
        /// Successive calls return different sample SQL against a provider initialised with the
        /// DbKey1 key: plain, with no-lock, limited to 300 rows, then page 2 of 300; from the fifth
        /// call on it returns an empty string.
        /// </summary>
        public override string ToString()
        {
            if(mIndex==0){
                //不带 nolock
                using (DbCommand c = GetSelectCommand(new DbProvider().Init("DbKey1") as DbProvider))
                {
                    // Detaches the query's parameters from this throw-away command so later real
                    // commands can take them.
                    c.Parameters.Clear();
                    mIndex++;
                    return c.CommandText;
                }
            }else if(mIndex==1){
                //带 nolock
                using (DbCommand c = GetSelectCommand(new DbProvider().Init("DbKey1") as DbProvider,true))
                {
                    c.Parameters.Clear();
                    mIndex++;
                    return c.CommandText;

                }
            }else if(mIndex==2){
                //不带nolock 带300行记录
                using (DbCommand c = GetSelectCommand(new DbProvider().Init("DbKey1") as DbProvider, false, 300))
                {
                    c.Parameters.Clear();
                    mIndex++;
                    return c.CommandText;
                }
            }else if(mIndex==3){
                //不带nolock 带300行记录 返回第2页
                using (DbCommand c = GetSelectCommand(new DbProvider().Init("DbKey1") as DbProvider, false, 300, 2))
                {
                    c.Parameters.Clear();
                    mIndex++;
                    return c.CommandText;
                }
            }else{
                return string.Empty;
            }
        }
        #region IDispose member
        /// <summary>
        /// Disposes the shared query state and every join, then sets both dictionaries to null, so
        /// the query cannot build commands afterwards.
        /// </summary>
        public void Dispose()
        {
            mQueryCommon.Dispose();
            foreach (IDisposable jq in this.mJoinQuery.Values)
            {
                jq.Dispose();
            }
            mJoinQuery.Clear();
            mJoinQuery = null;
            mJoinSql.Clear();
            mJoinSql = null;
        }
        #endregion
        #region add select condition where orderby groupby
        /// <summary>
        /// 加入一个SELECTION查询表达式
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public ILambdaQuery<T> Select(Expression<Func<T, T>> exp)
        {
            // A null table name leaves the selected columns for the main type unqualified.
            mQueryCommon.Select<T>(exp, null);
            return this;
        }
        /// <summary>
        /// 加入一个对象查询的一个列作为操作结果集
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="exp"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public ILambdaQuery<T> Select<TJoin>(Expression<Func<TJoin, T>> exp, string tablename = null)
        {
            // tablename must match the alias used when the join was added; it defaults to TJoin's
            // type name, as AddJoin does.
            mQueryCommon.Select<TJoin>(exp, tablename ?? typeof(TJoin).Name);
            return this;
        }
        /// <summary>
        /// 加入一个查询表达式
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public ILambdaQuery<T> Where(Expression<Func<T, bool>> exp)
        {
            mQueryCommon.Where<T>(exp, false, null);
            return this;
        }
        /// <summary>
        /// 加入一个对象一个查询表达式
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="exp"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public ILambdaQuery<T> Where<TJoin>(Expression<Func<TJoin, bool>> exp, string tablename = null)
        {
            // Conditions on joined types are qualified with the join alias, defaulting to TJoin's
            // type name.
            mQueryCommon.Where<TJoin>(exp, false, tablename ?? typeof(TJoin).Name);
            return this;
        }
        #endregion
        #region query joins

        /// <summary>
        /// 开始左联接
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="nolock"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public IJoinQuery<T, TJoin> LeftJoin<TJoin>(bool nolock = false, string tablename = null) where TJoin : class
        {
            return AddJoin<TJoin>("LEFT JOIN", nolock, tablename);
        }

        /// <summary>
        /// 开始右联接
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="nolock"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public IJoinQuery<T, TJoin> RightJoin<TJoin>(bool nolock = false, string tablename = null) where TJoin : class
        {
            return AddJoin<TJoin>("RIGHT JOIN", nolock, tablename);
        }
        /// <summary>
        /// 开始内部联接
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="nolock"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public IJoinQuery<T, TJoin> InnerJoin<TJoin>(bool nolock = false, string tablename = null) where TJoin : class
        {
            return AddJoin<TJoin>("INNER JOIN", nolock, tablename);
        }
        /// <summary>
        /// 添加联接对象
        /// </summary>
        /// <param name="operate"></param>
        /// <param name="nolock"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        private IJoinQuery<T, TJoin> AddJoin<TJoin>(string operate, bool nolock, string tablename) where TJoin : class
        {
            // Without an explicit alias the joined type's name is used, so joining the same type
            // twice needs a distinct alias.
            if (string.IsNullOrWhiteSpace(tablename))
            {
                tablename = typeof(TJoin).Name;
            }
            // Duplicate aliases throw ArgumentException, including T's own name, which the
            // constructor reserved.
            if (mJoinSql.ContainsKey(tablename))
            {
                throw new ArgumentException("指定的对象别名已经存在", "tablename");
            }
            // Passing the main query's parameter list is what lets the join's ON values end up in
            // the final command.
            JoinQuery<T, TJoin> joinQuery = new JoinQuery<T, TJoin>(this, mProviderInfo, nolock, mQueryCommon.QueryResult.Parameters);
            joinQuery.TableName = tablename;
            joinQuery.Operate = operate;
            mJoinQuery.Add(tablename, joinQuery);
            // A closure rather than a stored string, so the SQL reflects the join's conditions at
            // command-build time.
            Func<string> f = () =>
            {
                return joinQuery.GetJoinSql();
            };
            mJoinSql.Add(tablename, f);
            return joinQuery;
        }
        #endregion
        #region IQuery<T> 成员
        #region OrderBy
        /// <summary>
        /// 根据指定的成员以升序方式排序
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public ILambdaQuery<T> OrderByAsc(Expression<Func<T, object>> exp)
        {
            // The main-type overloads pass no alias, so the ORDER BY term is unqualified; the
            // generic overloads prefix the join alias.
            mQueryCommon.OrderBy<T>(exp, OrderByDirection.ASC, false, null);
            return this;
        }
        /// <summary>
        /// 根据指定的对象成员以升序方式排序
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="exp"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public ILambdaQuery<T> OrderByAsc<TJoin>(Expression<Func<TJoin, object>> exp, string tablename = null)
        {
            mQueryCommon.OrderBy<TJoin>(exp, OrderByDirection.ASC, false, tablename ?? typeof(TJoin).Name);
            return this;
        }
        /// <summary>
        /// 根据指定成员以降序方式排序
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public ILambdaQuery<T> OrderByDesc(Expression<Func<T, object>> exp)
        {
            mQueryCommon.OrderBy<T>(exp, OrderByDirection.DESC, false, null);
            return this;
        }
        /// <summary>
        /// 根据指定的对象成员以降序方式排序
        /// </summary>
        /// <typeparam name="TJoin"></typeparam>
        /// <param name="exp"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public ILambdaQuery<T> OrderByDesc<TJoin>(Expression<Func<TJoin, object>> exp, string tablename = null)
        {
            mQueryCommon.OrderBy<TJoin>(exp, OrderByDirection.DESC, false, tablename ?? typeof(TJoin).Name);
            return this;
        }
        #endregion
        #endregion
    }
}
