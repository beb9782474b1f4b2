/*
 * Public fluent front for DalQueryCommon<T>. Each method passes its expression to the shared
 * collector and returns this, so calls such as Where(...).OrderByAsc(...).Update(...) chain into
 * one QueryResult. Only the single-table builder forms are used. Dispose releases the collector.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;
using Obmetra.FrameWork7.ORM.Linq;

namespace Obmetra.FrameWork7.ORM
{
    public class DalQuery<T> : IDalQuery<T>, IDisposable where T : class
    {
        private DalQueryCommon<T> mQueryCommon;
        #region 构造函数
        /// <summary>
        /// Internal, so instances are created only inside the library from provider info.
        /// </summary>
        internal DalQuery(ProviderInfo info)
        {
            mQueryCommon = new DalQueryCommon<T>(info);
        }
        #endregion
         
        /// <summary>
        /// Gives library code the collected SQL parts, parameters and update values.
        /// </summary>
        internal QueryResult QueryResult
        {
            get { return mQueryCommon.QueryResult; }
        }

        public IDalQuery<T> Update<TResult>(Expression<Func<T, TResult>> exp) where TResult : class
        {
            mQueryCommon.Update<TResult>(exp);
            return this;
        }

        public IDalQuery<T> Where(Expression<Func<T, bool>> exp)
        {
            mQueryCommon.Where<T>(exp);
            return this;
        }

        public IDalQuery<T> OrderByAsc(Expression<Func<T, object>> exp)
        {
            mQueryCommon.OrderBy<T>(exp, OrderByDirection.ASC);
            return this;
        }

        public IDalQuery<T> OrderByDesc(Expression<Func<T, object>> exp)
        {
            mQueryCommon.OrderBy<T>(exp, OrderByDirection.DESC);
            return this;
        }

        public void Dispose()
        {
            mQueryCommon.Dispose();
        }
    }
}
