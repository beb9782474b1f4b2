/*
 * Represents one JOIN clause attached to a LambdaQuery: it records the join keyword and alias,
 * collects ON conditions in its own DalQueryCommon and renders the clause when asked. A condition
 * between the main type and the joined type ends the join and hands back the main query. A
 * condition between the joined type and another alias keeps the join open for more conditions.
 * Because its parameter list is the main query's list, ON values travel in the one command
 * LambdaQuery builds.
 */
using Obmetra.FrameWork7.Services.ORM;
using System;
using System.Collections;
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 对象连接
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TJion"></typeparam>
    internal class JoinQuery<T, TJion> : IJoinQuery<T, TJion>
        where T : class
        where TJion : class
    {
        private ILambdaQuery<T> mFrom;
        private DalQueryCommon<TJion> mQueryCommon;

        #region IJion 成员
        public string Operate{get;set;}
        public string TableName{get;set;}

        /// <summary>
        /// Empty unless nolock was requested, in which case the provider's NoLockSql follows the
        /// joined table's name.
        /// </summary>
        private string mNoLockSql = string.Empty;
        public JoinQuery(ILambdaQuery<T> from, ProviderInfo info, bool nolock, ArrayList parameters)
        {
            mFrom = from;
            mQueryCommon = new DalQueryCommon<TJion>(info);
            // On的参数加入主查询的参数集合，随主查询的命令一起提交，编号也接续主查询的其它条件
            mQueryCommon.QueryResult.Parameters = parameters;
            if (nolock)
            {
                ComandInfo ci = ProviderCommon.GetComandInfo(info);
                mNoLockSql = ci.NoLockSql;
            }
        }
        public string GetJoinSql()
        {
            EntityMap em = EntityMapCommon.GetEntityMap(typeof(TJion));
            // Renders ' <Operate> <table><hint> AS <alias> ON <conditions>' ending in a carriage
            // return, e.g. ' LEFT JOIN <table> AS o ON ...' for alias o.
            return " " + Operate + " "  + em.TableName + mNoLockSql +  " AS " + TableName + " ON " + mQueryCommon.QueryResult.WhereSql + "\r" ;
        }
        #endregion

        #region IJoinQuery<T,TJion> 成员
        /// <summary>
        /// 结束join操作
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public ILambdaQuery<T> On(Expression<Func<T, TJion, bool>> exp = null)
        {
            if (exp != null)
            {
                // Main-type columns are qualified with T's type name, the alias LambdaQuery gives
                // the main table.
                mQueryCommon.Where<T, TJion>(exp, typeof(T).Name, TableName);
            }
            return mFrom;
        }
        /// <summary>
        /// 继续join操作
        /// </summary>
        /// <typeparam name="TOther"></typeparam>
        /// <param name="exp"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public IJoinQuery<T, TJion> On<TOther>(Expression<Func<TJion, TOther, bool>> exp, string tablename = null)
        {
            // The other side is qualified with tablename, or TOther's type name when none is
            // given.
            mQueryCommon.Where<TJion, TOther>(exp, TableName, tablename ?? typeof(TOther).Name);
            return this;
        }
        #endregion

        #region IDisposable 成员

        public void Dispose()
        {
            mQueryCommon.Dispose();
        }

        #endregion
    }
}
