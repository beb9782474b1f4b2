/*
 * Gives a data-access agent that holds only a database key and, on each operation, creates and
 * initialises a new DbProvider for that key, hands the work to a new Dal<T> built over it, and
 * disposes the provider when the call returns. Init must be called first. Every data method calls
 * CheckDbKey and throws ArgumentNullException while the key is null. GetDalQuery and
 * GetLambdaQuery build query objects from the provider's ProviderInfo, and these objects are then
 * passed back to Count or GetList. Because DbProvider keeps connections and transactions in shared
 * tables keyed by the database key, each short-lived provider reuses the connection already
 * registered for the key. A transaction begun by another provider on the same key is visible
 * through that provider's Tran property.
 */
using System;
using System.Collections.Generic;
using Obmetra.FrameWork7.ORM.Linq;
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM
{
    public class DalAgent<T> : IDalAgent<T>, IDal<T> where T:class,new()
    {
        /// <summary>
        /// Database key set by Init and cleared by Dispose; it is null until Init runs and again
        /// after Dispose.
        /// </summary>
        private string _DbKey;

        /// <summary>
        /// Guard run at the start of every data method and of GetProviderInfo; the Chinese text is
        /// passed as the parameter name of the ArgumentNullException, not as its message.
        /// </summary>
        private void CheckDbKey()
        {
            if (_DbKey == null)
            {
                throw new ArgumentNullException("DbKey不为空");
            }
        }

        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="getId"></param>
        public void Add(T entity, bool getId = false)
        {
            CheckDbKey();
            // The cast of dp back to DbProvider does not yield null, because Init returns the same
            // DbProvider instance that was just created.
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                new Dal<T>(dp as DbProvider).Add(entity, getId);
            }
        }

        /// <summary>
        /// Same path as Add, but the value can be any object and goes to Dal&lt;T&gt;.AddEx instead
        /// of being required to be a T.
        /// </summary>
        public void AddEx(object entity, bool getId = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                new Dal<T>(dp as DbProvider).AddEx(entity, getId);
            }
        }

        public void Add(IList<T> entitylist, bool getId = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                new Dal<T>(dp as DbProvider).Add(entitylist, getId);
            }
        }

        public int Delete(T entity)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Delete(entity);
            }
        }

        public int DeleteEx(object entity)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).DeleteEx(entity);
            }
        }

        public int Delete(IList<T> entitylist)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Delete(entitylist);
            }
        }

        /// <summary>
        /// The predicate goes through as an expression tree and is not compiled here, so
        /// Dal&lt;T&gt; can translate it into a condition.
        /// </summary>
        public int Delete(Expression<Func<T, bool>> exp)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Delete(exp);
            }
        }

        public int Update(T entity)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Update(entity);
            }
        }

        public int UpdateEx(object entity)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).UpdateEx(entity);
            }
        }

        public int Update(IList<T> entitylist)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Update(entitylist);
            }
        }

        /// <summary>
        /// The entity supplies the new values and exp selects the rows; both go to Dal&lt;T&gt;
        /// unchanged within one provider lifetime.
        /// </summary>
        public int Update<TResult>(TResult entity, Expression<Func<T, bool>> exp)
            where TResult : class
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Update<TResult>(entity, exp);
            }
        }

        /// <summary>
        /// update is a projection from T such as x =&gt; new { A = 1 }, and where is the row
        /// filter; both are forwarded as expression trees.
        /// </summary>
        public int Update<TResult>(Expression<Func<T, TResult>> update, Expression<Func<T, bool>> where)
            where TResult : class
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Update<TResult>(update, where);
            }
        }

        /// <summary>
        /// nolock is only passed through; its effect on the generated query is decided by
        /// Dal&lt;T&gt;.
        /// </summary>
        public int Count(Expression<Func<T, bool>> exp, bool nolock = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Count(exp, nolock);
            }
        }

        /// <summary>
        /// Counts with a query object, such as one from GetDalQuery. The query carries the
        /// ProviderInfo captured when it was created, while this call opens a new provider for the
        /// current key.
        /// </summary>
        public int Count(IDalQuery<T> query, bool nolock = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Count(query, nolock);
            }
        }

        public int Count(ILambdaQuery<T> query, bool nolock = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Count(query, nolock);
            }
        }

        public object Sum(Expression<Func<T, object>> select, Expression<Func<T, bool>> where)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Sum(select, where);
            }
        }

        /// <summary>
        /// Single-row read; what comes back when no row matches is decided by Dal&lt;T&gt;.Get.
        /// </summary>
        public T Get(Expression<Func<T, bool>> exp, bool nolock = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Get(exp, nolock);
            }
        }

        /// <summary>
        /// Reads a row of T but returns it as TResult, which only needs a parameterless
        /// constructor.
        /// </summary>
        public TResult Get<TResult>(Expression<Func<T, bool>> exp, bool nolock = false)
            where TResult : new()
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Get<TResult>(exp, nolock);
            }
        }

        /// <summary>
        /// Returns one selected value as object, for example the result of select x =&gt; x.Name
        /// over the rows matching where.
        /// </summary>
        public object Get(Expression<Func<T, object>> select, Expression<Func<T, bool>> where, bool nolock = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).Get(select, where, nolock);
            }
        }

        public IList<T> GetList(Expression<Func<T, bool>> exp, bool nolock = false)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).GetList(exp, nolock);
            }
        }

        public IList<TResult> GetList<TResult>(Expression<Func<T, bool>> exp, bool nolock = false)
            where TResult : new()
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).GetList<TResult>(exp, nolock);
            }
        }

        /// <summary>
        /// 获取数据集
        /// </summary>
        /// <param name="query"></param>
        /// <param name="nolock"></param>
        /// <param name="rowCount"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        public IList<T> GetList(IDalQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0)
        {
            // rowCount and pageNumber default to 0 and are passed unchanged, so how 0 (no paging)
            // is handled is left to Dal<T>.GetList.
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).GetList(query, nolock, rowCount, pageNumber);
            }
        }

        /// <summary>
        /// 获取数据集
        /// </summary>
        /// <param name="query"></param>
        /// <param name="nolock"></param>
        /// <param name="rowCount"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        public IList<TResult> GetList<TResult>(IDalQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0)
            where TResult : new()
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).GetList<TResult>(query, nolock, rowCount, pageNumber);
            }
        }

        public IList<T> GetList(ILambdaQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0)
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return new Dal<T>(dp as DbProvider).GetList(query, nolock, rowCount, pageNumber);
            }
        }

        /// <summary>
        /// Returns this so the calls can be chained, as in new
        /// DalAgent&lt;T&gt;().Init(key).Get(...). dbKey is not checked here: a null key keeps
        /// every call throwing, and an unknown key fails only at the first data call, inside
        /// DbProvider.Init.
        /// </summary>
        public IDalAgent<T> Init(string dbKey)
        {
            _DbKey = dbKey;
            return this;
        }

        /// <summary>
        /// 获得DalQuery对象，查询时由本对象的GetList和Count执行
        /// </summary>
        /// <returns></returns>
        public IDalQuery<T> GetDalQuery()
        {
            return new DalQuery<T>(GetProviderInfo());
        }

        /// <summary>
        /// 获得LambdaQuery对象，查询时由本对象的GetList和Count执行
        /// </summary>
        /// <returns></returns>
        public ILambdaQuery<T> GetLambdaQuery()
        {
            return new LambdaQuery<T>(GetProviderInfo());
        }

        /// <summary>
        /// Opens a provider only to read its ProviderInfo and disposes it at once; the returned
        /// reference stays usable afterwards. Init also registers the key's connection in
        /// ProviderCommon.Conn if it is not there yet.
        /// </summary>
        private ProviderInfo GetProviderInfo()
        {
            CheckDbKey();
            using (IDbProvider dp = new DbProvider().Init(_DbKey))
            {
                return (dp as DbProvider).ProviderInfo;
            }
        }

        /// <summary>
        /// Only the key is released, since no provider or connection is kept between calls; any
        /// later data call throws until Init runs again.
        /// </summary>
        public void Dispose()
        {
            _DbKey = null;
        }
    }
}
