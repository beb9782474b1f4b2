/*
 * Stand-in for the maker's framework assembly Obmetra.FrameWork7.Services, which is not served:
 * the data-access interfaces that the ORM library implements, with the members that it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.Services.ORM
{
    /// <summary>
    /// 数据库访问提供者
    /// </summary>
    public interface IDbProvider : IDisposable
    {
        IDbProvider Init(string dbkey);

        void Begin();

        void Commit();

        void Rollback();

        IDal<T> GetDal<T>() where T : class, new();

        IQuery<T> GetQuery<T>() where T : class, new();

        IAdoQuery GetAdoQuery();
    }

    /// <summary>
    /// 实体的数据访问器
    /// </summary>
    public interface IDal<T> : IDisposable where T : class, new()
    {
        void Add(T entity, bool getId = false);

        void AddEx(object entity, bool getId = false);

        void Add(IList<T> entitylist, bool getId = false);

        int Delete(T entity);

        int DeleteEx(object entity);

        int Delete(IList<T> entitylist);

        int Delete(Expression<Func<T, bool>> exp);

        int Update(T entity);

        int UpdateEx(object entity);

        int Update(IList<T> entitylist);

        int Update<TResult>(TResult entity, Expression<Func<T, bool>> exp) where TResult : class;

        int Update<TResult>(Expression<Func<T, TResult>> update, Expression<Func<T, bool>> where) where TResult : class;

        int Count(Expression<Func<T, bool>> exp, bool nolock = false);

        int Count(IDalQuery<T> query, bool nolock = false);

        int Count(ILambdaQuery<T> query, bool nolock = false);

        object Sum(Expression<Func<T, object>> select, Expression<Func<T, bool>> where);

        T Get(Expression<Func<T, bool>> exp, bool nolock = false);

        TResult Get<TResult>(Expression<Func<T, bool>> exp, bool nolock = false) where TResult : new();

        object Get(Expression<Func<T, object>> select, Expression<Func<T, bool>> where, bool nolock = false);

        IList<T> GetList(Expression<Func<T, bool>> exp, bool nolock = false);

        IList<TResult> GetList<TResult>(Expression<Func<T, bool>> exp, bool nolock = false) where TResult : new();

        IList<T> GetList(IDalQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0);

        IList<TResult> GetList<TResult>(IDalQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0) where TResult : new();

        IList<T> GetList(ILambdaQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0);

        IDalQuery<T> GetDalQuery();

        ILambdaQuery<T> GetLambdaQuery();
    }

    /// <summary>
    /// 按数据库键自行打开连接的数据访问器
    /// </summary>
    public interface IDalAgent<T> : IDal<T> where T : class, new()
    {
        IDalAgent<T> Init(string dbKey);
    }

    /// <summary>
    /// 单表查询对象
    /// </summary>
    public interface IDalQuery<T> : IDisposable where T : class
    {
        IDalQuery<T> Update<TResult>(Expression<Func<T, TResult>> exp) where TResult : class;

        IDalQuery<T> Where(Expression<Func<T, bool>> exp);

        IDalQuery<T> OrderByAsc(Expression<Func<T, object>> exp);

        IDalQuery<T> OrderByDesc(Expression<Func<T, object>> exp);
    }

    /// <summary>
    /// 可联接的查询对象
    /// </summary>
    public interface ILambdaQuery<T> : IDisposable where T : class
    {
        ILambdaQuery<T> Select(Expression<Func<T, T>> exp);

        ILambdaQuery<T> Select<TJoin>(Expression<Func<TJoin, T>> exp, string tablename = null);

        ILambdaQuery<T> Where(Expression<Func<T, bool>> exp);

        ILambdaQuery<T> Where<TJoin>(Expression<Func<TJoin, bool>> exp, string tablename = null);

        IJoinQuery<T, TJoin> LeftJoin<TJoin>(bool nolock = false, string tablename = null) where TJoin : class;

        IJoinQuery<T, TJoin> RightJoin<TJoin>(bool nolock = false, string tablename = null) where TJoin : class;

        IJoinQuery<T, TJoin> InnerJoin<TJoin>(bool nolock = false, string tablename = null) where TJoin : class;

        ILambdaQuery<T> OrderByAsc(Expression<Func<T, object>> exp);

        ILambdaQuery<T> OrderByAsc<TJoin>(Expression<Func<TJoin, object>> exp, string tablename = null);

        ILambdaQuery<T> OrderByDesc(Expression<Func<T, object>> exp);

        ILambdaQuery<T> OrderByDesc<TJoin>(Expression<Func<TJoin, object>> exp, string tablename = null);
    }

    /// <summary>
    /// 联接条件
    /// </summary>
    public interface IJoinQuery<T, TJoin> : IDisposable where T : class where TJoin : class
    {
        ILambdaQuery<T> On(Expression<Func<T, TJoin, bool>> exp = null);

        IJoinQuery<T, TJoin> On<TOther>(Expression<Func<TJoin, TOther, bool>> exp, string tablename = null);
    }

    /// <summary>
    /// LINQ 查询
    /// </summary>
    public interface IQuery<T> : IOrderedQueryable<T>
    {
    }

    /// <summary>
    /// ADO 方式的查询与存储过程
    /// </summary>
    public interface IAdoQuery
    {
        AdoQueryResult QueryData(AdoQueryArg queryArg);

        object ExcuteProc(string name, DbParameterCollection collection = null);
    }
}
