/*
 * Implements persistence for one mapped entity type T over a DbProvider: inserts, deletes,
 * updates, counts, sums and reads, mostly by building a DbCommand through DalCommon and executing
 * it. Expression conditions are first turned into a QueryResult (WHERE text plus parameters) by a
 * throw-away DalQuery, while LambdaQuery objects build their own select commands. The Ex methods
 * and projection overloads swap in another EntityMap, either one for an object's runtime type or
 * one derived from T's map for a result type. List operations run inside mDb.Begin/Commit, with
 * Rollback and rethrow on any failure. Rows become objects by position, matching reader columns to
 * the order of the map's properties.
 */
using Obmetra.FrameWork7.Services.ORM;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using Obmetra.FrameWork7.ORM.Linq;
using System.Data;
namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 数据库访问器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class Dal<T> : IDal<T>
        where T:class,new()
    {
        /// <summary>
        /// Supplies the connection, transaction and provider info; Dispose sets it to null, after
        /// which every CheckDb-guarded call throws.
        /// </summary>
        private DbProvider mDb;
        /// <summary>
        /// Mapping for T, resolved once in the constructor; the Ex methods and projection overloads
        /// pass other maps instead.
        /// </summary>
        private EntityMap mEntityMap;
        /// <summary>
        /// 初始化访问器
        /// </summary>
        /// <param name="db"></param>
        public Dal(DbProvider db)
        {
            if (db == null) { throw new ArgumentNullException(); }
            mDb = db;
            mEntityMap = EntityMapCommon.GetEntityMap(typeof(T));
        }

        /// <summary>
        /// Throws MissingMemberException when either field is null, which is the state Dispose
        /// leaves behind.
        /// </summary>
        private void CheckDb()
        {
            if (mDb == null) { throw new MissingMemberException("数据库提供者无效或者已经关闭"); }
            if (mEntityMap == null) { throw new MissingMemberException("实体映射信息为空"); }
        }
        /// <summary>
        /// 返回指定query的命令结果结构
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        private QueryResult GetQuery(Expression<Func<T, bool>> exp)
        {
            // Translates the condition into WHERE text and parameters formatted for the current
            // provider; only the QueryResult is kept and the DalQuery is dropped.
            DalQuery<T> q = new DalQuery<T>(mDb.ProviderInfo);
            q.Where(exp);
            return q.QueryResult;
        }
        #region IDal成员
        #region Add
        /// <summary>
        /// 插入一个对象，指定是否返回数据库的标识码
        /// 如果返回数据库标识码，则在插入之后，会把数据库返回的标识
        /// 结果赋值给传入的对象实例，不过需要先为自增长字段设置特性值
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="getId"></param>
        public void Add(T entity, bool getId = false)
        {
            Add(mEntityMap, entity, getId);
        }
        /// <summary>
        /// Takes its map from the object's runtime type, so any mapped table object can be
        /// inserted; a null entity throws NullReferenceException at GetType.
        /// </summary>
        public void AddEx(object entity, bool getId = false)
        {
            Add(EntityMapCommon.GetEntityMap(entity.GetType()), entity, getId);
        }

        private void Add(EntityMap em, object entity, bool getId = false)
        {
            // Views and other non-table maps are refused before any database work or CheckDb.
            if (em.EntityType != EntityType.Table)
                throw new Exception("非表不能插入！");
            CheckDb();
            // A getId request on a map without an auto-id field is dropped, so the insert still
            // runs and the entity is left unchanged instead of failing.
            if (getId && string.IsNullOrWhiteSpace(em.AutoIdField))
            {
                //没有自增特性，就按默认的执行，不管指定的情况如何
                getId = false;
            }
            using (DbCommand cmd = DalCommon.GetInsertCommand(em, mDb, entity, getId))
            {
                // With getId the command runs as a scalar; the value it returns goes through
                // DalCommon.AutoConvert with the property's type and is assigned back to the
                // entity with pm.Set.
                if (getId)
                {
                    PropertyMap pm = em.PropertyMap[em.AutoIdField];
                    object result = DalCommon.AutoConvert(cmd.ExecuteScalar(), pm.PropertyType);
                    pm.Set(entity, result);
                }
                else
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 根据指定的条件插入一批对象
        /// </summary>
        /// <param name="entitylist"></param>
        /// <param name="getId"></param>
        public void Add(IList<T> entitylist, bool getId = false)
        {
            // CheckDb runs before the empty-list check, so a disposed Dal throws even for an empty
            // list; a null list throws at Count.
            CheckDb();
            PropertyMap pm = null;
            object result = null;
            if (getId && string.IsNullOrWhiteSpace(mEntityMap.AutoIdField))
            {
                //没有自增特性，就按默认的执行，不管指定的情况如何
                getId = false;
            }
            // The auto-id property is looked up once and reused for every item.
            if (getId)
            {
                pm = mEntityMap.PropertyMap[mEntityMap.AutoIdField];
            }
            // An empty list returns before any transaction is opened.
            if (entitylist.Count == 0)
            {
                return;
            }

            try
            {
                // All inserts share one transaction: a failure on any item rolls back every row
                // inserted so far and rethrows the original exception.
                mDb.Begin();
                // Command text and parameters are built from the first item, whose values are
                // therefore already bound; that is why rebinding starts at index 1.
                using (DbCommand cmd = DalCommon.GetInsertCommand(mEntityMap, mDb, entitylist[0], getId))
                {
                    for (int i = 0; i < entitylist.Count; i++)
                    {
                        // Reuses the same command and parameters for each later item, only putting
                        // that item's property values onto them.
                        if (i > 0) { DalCommon.SetDbParaValue(mEntityMap, mDb.ProviderInfo, entitylist[i], cmd); }
                        if (getId)
                        {
                            result = DalCommon.AutoConvert(cmd.ExecuteScalar(), pm.PropertyType);
                            pm.Set(entitylist[i], result);
                        }
                        else
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                mDb.Commit();
            }
            catch
            {
                mDb.Rollback();
                throw;
            }
        }
        #endregion
        
        #region Delete
        /// <summary>
        /// 删除对象
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public int Delete(T entity)
        {
            return Delete(mEntityMap, entity);
        }
        /// <summary>
        /// Same as Delete(T) but for any mapped table object, using the map of its runtime type.
        /// </summary>
        public int DeleteEx(object entity)
        {
            return Delete(EntityMapCommon.GetEntityMap(entity.GetType()), entity);
        }

        private int Delete(EntityMap em, object entity)
        {
            if (em.EntityType != EntityType.Table)
                throw new Exception("只能删除数据表对象！");
            CheckDb();
            // GetPK throws if the map has no primary key name or that key has no property mapping.
            PropertyMap pm = GetPK(em);
            //检查实体对象是不是已经存在主键值，如果没有则无法删除
            CheckEntityPK(pm, entity, em);
            ComandInfo ci = ProviderCommon.GetComandInfo(mDb.ProviderInfo);
            System.Data.Common.DbProviderFactory dpf = ProviderCommon.GetDbProviderFactory(mDb.ProviderInfo);
            System.Data.Common.DbParameter dp = dpf.CreateParameter();
            // Named from the provider's ParaFormat template and the key name; the WHERE text below
            // refers to the same key name through GetFormatPara.
            dp.ParameterName = string.Format(ci.ParaFormat, em.PrimaryKey);
            dp.DbType = pm.DbType;
            dp.Value = pm.Get(entity) ?? System.DBNull.Value;
            // The WHERE is only '<formatted key column>=<formatted parameter>', so rows are chosen
            // by key alone; the affected-row count from ExecuteNonQuery is returned.
            string where = DalCommon.GetFormatField(ci,em.PrimaryKey) + "=" + DalCommon.GetFormatPara(ci,em.PrimaryKey);
            QueryResult query = new QueryResult();
            query.WhereSql = where;
            query.Parameters.Add(dp);
            using (DbCommand cmd = DalCommon.GetDeleteCommand(em,mDb, query))
            {
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 根据主键在一个事务中删除一批对象
        /// </summary>
        /// <param name="entitylist"></param>
        /// <returns></returns>
        public int Delete(IList<T> entitylist)
        {
            // Unlike the batch insert and update, an empty list still opens and commits a
            // transaction and returns 0.
            CheckDb();
            PropertyMap pm = GetPK(mEntityMap);
            // Every key is checked before the transaction starts, so one item with a null key
            // throws before anything is deleted.
            for (int i = 0; i < entitylist.Count; i++)
            {
                //检查实体对象是不是已经存在主键值，如果没有则无法删除
                CheckEntityPK(pm, entitylist[i], mEntityMap);
            }
            ComandInfo ci = ProviderCommon.GetComandInfo(mDb.ProviderInfo);
            string where = DalCommon.GetFormatField(ci, mEntityMap.PrimaryKey) + "=" + DalCommon.GetFormatPara(ci, mEntityMap.PrimaryKey);
            System.Data.Common.DbProviderFactory dpf = ProviderCommon.GetDbProviderFactory(mDb.ProviderInfo);
            // A single parameter object serves the whole batch; only its Value changes per item
            // inside the loop.
            System.Data.Common.DbParameter dp = dpf.CreateParameter();
            dp.ParameterName = string.Format(ci.ParaFormat, mEntityMap.PrimaryKey);
            dp.DbType = pm.DbType;
            QueryResult query = new QueryResult();
            query.WhereSql = where;
            query.Parameters.Add(dp);
            // Affected rows are summed across items, e.g. three entities whose keys each match one
            // row return 3; any failure rolls back all deletions made in this call and rethrows.
            int result = 0;
            try
            {
                mDb.Begin();
                using (DbCommand cmd = DalCommon.GetDeleteCommand(mEntityMap, mDb, query))
                {
                    for (int i = 0; i < entitylist.Count; i++)
                    {
                        dp.Value = pm.Get(entitylist[i]);
                        result += cmd.ExecuteNonQuery();
                    }
                }
                mDb.Commit();
            }
            catch
            {
                mDb.Rollback();
                throw;
            }
            return result;
        }
        /// <summary>
        /// 根据条件表达式删除一批数据
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public int Delete(Expression<Func<T, bool>> exp)
        {
            // Deletes every row matching the translated condition, outside any transaction opened
            // here, and returns the affected-row count.
            using (DbCommand cmd = DalCommon.GetDeleteCommand(mEntityMap,mDb, GetQuery(exp)))
            {
                return cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// 修改对象
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public int Update(T entity)
        {
            return Update(mEntityMap, entity);
        }
        /// <summary>
        /// Same as Update(T) but for any mapped table object, using the map of its runtime type.
        /// </summary>
        public int UpdateEx(object entity)
        {
            return Update(EntityMapCommon.GetEntityMap(entity.GetType()), entity);
        }
        private int Update(EntityMap em, object entity) 
        {
            if (em.EntityType != EntityType.Table)
                throw new Exception("非表不能修改！");
            CheckDb();
            // No QueryResult is passed, so GetUpdateCommand works only from the entity and its map
            // to decide what is written and which row is hit.
            using(DbCommand cmd = DalCommon.GetUpdateCommand(em,mDb,entity, null))
            {
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 在一个事务中修改一批对象
        /// </summary>
        /// <param name="entitylist"></param>
        /// <returns></returns>
        public int Update(IList<T> entitylist)
        {
            // Same shape as the batch insert: command built from the first item, values rebound
            // for later items, one transaction, affected rows summed; an empty list returns 0
            // before a transaction starts.
            CheckDb();
            int result = 0;
            if (entitylist.Count == 0)
            {
                return result;
            }
            try
            {
                mDb.Begin();
                using (DbCommand cmd = DalCommon.GetUpdateCommand(mEntityMap, mDb, entitylist[0], null))
                {
                    for (int i = 0; i < entitylist.Count; i++)
                    {
                        if (i > 0) { DalCommon.SetDbParaValue(mEntityMap, mDb.ProviderInfo, entitylist[i], cmd); }
                        result += cmd.ExecuteNonQuery();
                    }
                }
                mDb.Commit();

            }
            catch
            {
                mDb.Rollback();
                throw;
            }
            return result;
        }
        /// <summary>
        /// 根据指定的条件修改一批对象
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="exp"></param>
        /// <returns></returns>
        public int Update<TResult>(TResult entity, Expression<Func<T, bool>> exp)
            where TResult:class
        {
            CheckDb();
            // Columns come from a map derived from T's map for TResult, so entity can be a
            // projection type carrying only some of T's columns; the rows are chosen by exp.
            using (DbCommand cmd = DalCommon.GetUpdateCommand(GetSubEntityMap<TResult>(), mDb, entity, GetQuery(exp)))
            {
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 根据指定的条件修改一批对象
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="update"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int Update<TResult>(Expression<Func<T, TResult>> update, Expression<Func<T, bool>> where)
            where TResult : class
        {
            CheckDb();
            // The update selector and the condition are recorded on one DalQuery, so both
            // fragments and their parameters reach GetUpdateCommand in the same QueryResult.
            DalQuery<T> q = new DalQuery<T>(mDb.ProviderInfo);
            q.Update(update).Where(where);
            using (DbCommand cmd = DalCommon.GetUpdateCommand(GetSubEntityMap<TResult>(), mDb, q.QueryResult))
            {
                return cmd.ExecuteNonQuery();
            }

        }
        #endregion
        /// <summary>
        /// Returns the primary-key property mapping, throwing MissingMemberException with the
        /// entity's full type name when the key is unnamed or unmapped.
        /// </summary>
        private PropertyMap GetPK(EntityMap em)
        {
            if (string.IsNullOrWhiteSpace(em.PrimaryKey)) { throw new MissingMemberException("实体" + em.TypeFullName + "的主键没有设置"); }
            if (!em.PropertyMap.ContainsKey(em.PrimaryKey)) { throw new MissingMemberException("实体" + em.TypeFullName + "的主键" + em.PrimaryKey + "没有映射信息"); }
            return em.PropertyMap[em.PrimaryKey];
        }
        /// <summary>
        /// Treats a null key as unassigned; a value-type key at its default, such as an int 0, is
        /// not null and passes.
        /// </summary>
        private void CheckEntityPK(PropertyMap pm, Object entity, EntityMap em)
        {
            if ((pm.Get(entity) ?? DBNull.Value) == DBNull.Value)
            {
                throw new MissingMemberException("实体" + em.TypeFullName + "的主键" + em.PrimaryKey + "没有赋值");
            }
        }
        /// <summary>
        /// Map for a projection type TResult, built from T's map rather than looked up by TResult
        /// alone.
        /// </summary>
        private EntityMap GetSubEntityMap<TResult>()
        {
            return EntityMapCommon.GetEntityMap(mEntityMap, typeof(TResult));
        }
        #region 数量
        /// <summary>
        /// 获取满足条件的数据行数
        /// </summary>
        /// <param name="exp"></param>
        /// <param name="nolock"></param>
        /// <returns></returns>
        public int Count(Expression<Func<T, bool>> exp, bool nolock = false)
        {
            CheckDb();
            using (DbCommand cmd = DalCommon.GetCountCommand(mEntityMap, mDb, GetQuery(exp),nolock))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
        public int Count(IDalQuery<T> query, bool nolock = false)
        {
            CheckDb();
            // The query must be a DalQuery<T>; any other IDalQuery implementation makes the as
            // cast yield null and the QueryResult access throw NullReferenceException.
            using (DbCommand cmd = DalCommon.GetCountCommand(mEntityMap, mDb, (query as DalQuery<T>).QueryResult,nolock))
            {
                int count = Convert.ToInt32(cmd.ExecuteScalar());
                // Detaches the query's own parameter objects from this command, so the same query
                // can still hand them to a later command.
                cmd.Parameters.Clear();
                return count;
            }
        }
        public int Count(ILambdaQuery<T> query, bool nolock = false)
        {
            CheckDb();
            // Asks the LambdaQuery for a COUNT(1) select with no row limit or paging; its joins
            // and WHERE are kept and ORDER BY is left out.
            using (DbCommand cmd = (query as LambdaQuery<T>).GetSelectCommand(mDb, nolock, 0, 0, true))
            {
                int count = Convert.ToInt32(cmd.ExecuteScalar());
                cmd.Parameters.Clear();
                return count;
            }
        }
        #endregion
        #region 求和
        /// <summary>
        /// 将指定的数字属性的值求和
        /// </summary>
        /// <param name="select"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public object Sum(Expression<Func<T, object>> select, Expression<Func<T,bool>> where)
        {
            // Only the property name is taken from the selector; a name not in the map throws
            // MissingMemberException before any command is built.
            Linq.SelectBuilder lb = new Linq.SelectBuilder();
            string propertyName = lb.GetPropertyName(select);
            object result;
            if (mEntityMap.PropertyMap.ContainsKey(propertyName))
            {
                using (DbCommand cmd = DalCommon.GetSumCommand(mEntityMap, mDb, GetQuery(where), propertyName))
                {
                    // Enlists the command in whatever transaction the provider currently exposes
                    // through Tran.
                    cmd.Transaction = mDb.Tran;
                    result = cmd.ExecuteScalar();
                }
            }else{
                throw new MissingMemberException("找不到获取的属性");
            }
            return result;
        }
        #endregion

        #region 获取单个对象
        public T Get(Expression<Func<T, bool>> exp, bool nolock = false)
        {
            return GetSignle<T>(exp, nolock, mEntityMap);

        }

        public TResult Get<TResult>(Expression<Func<T, bool>> exp, bool nolock = false) where TResult : new()
        {
            return GetSignle<TResult>(exp, nolock, GetSubEntityMap<TResult>());
            
        }
        /// <summary>
        /// Only the first row is read and any further rows are ignored; no row yields
        /// default(TResult), which is null for reference types.
        /// </summary>
        private TResult GetSignle<TResult>(Expression<Func<T, bool>> exp, bool nolock, EntityMap em) where TResult : new()
        {
            CheckDb();
            using (DbCommand cmd = DalCommon.GetSelectCommand(em, mDb, GetQuery(exp), nolock, true, 0, 0))
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Sized to the reader's field count, while GetEntity indexes by the map's
                        // property count, so the select must return one column per mapped
                        // property.
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        return GetEntity<TResult>(values, em);
                    }
                    else
                    {
                        return default(TResult);
                    }
                }
            }
        }
        public object Get(Expression<Func<T, object>> select, Expression<Func<T, bool>> where, bool nolock = false)
        {
            // Returns the first column of the first row for one mapped property, or null when no
            // row matches, as ExecuteScalar does.
            Linq.SelectBuilder lb = new Linq.SelectBuilder();
            string propertyName = lb.GetPropertyName(select);
            object result;
            if (mEntityMap.PropertyMap.ContainsKey(propertyName))
            {
                using (DbCommand cmd = DalCommon.GetSelectCommand(mEntityMap, mDb, GetQuery(where), nolock, propertyName))
                {
                    result = cmd.ExecuteScalar();
                }
            }
            else
            {
                throw new MissingMemberException("找不到要获取值的属性");
            }
            return result;
        }
        /// <summary>
        /// 根据实体映射信息和属性值列表组织新的实体
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="values"></param>
        /// <param name="em"></param>
        /// <returns></returns>
        private TResult GetEntity<TResult>(object[] values, EntityMap em)
            where TResult : new()
        {
            // Reference types are created through Activator; for value types default(TResult) is
            // used directly.
            TResult entity = default(TResult) == null ? System.Activator.CreateInstance<TResult>() : default(TResult);
            // Values are matched to properties by position: column i goes to the i-th entry of
            // PropertyMap.Values, so the select's column list must follow that order.
            int col = 0;
            foreach (PropertyMap pm in em.PropertyMap.Values)
            {
                // DBNull columns are skipped, leaving the property at its initial value; e.g.
                // values {5, DBNull, "a"} set the first and third properties and leave the second
                // untouched.
                if (values[col] != DBNull.Value)
                {
                    pm.Set(entity, values[col]);
                }
                col++;
            }
            return entity;

        }

        #endregion
        #region 获取对象列表
        public IList<T> GetList(Expression<Func<T, bool>> exp, bool nolock = false)
        {
            return GetEntityList<T>(GetQuery(exp), nolock, mEntityMap, 0, 0);
        }
        public IList<TResult> GetList<TResult>(Expression<Func<T, bool>> exp, bool nolock = false)
            where TResult : new()
        {
            return GetEntityList<TResult>(GetQuery(exp), nolock,GetSubEntityMap<TResult>(), 0, 0);
        }
        public IList<T> GetList(IDalQuery<T> dbquery, bool nolock = false, int rowCount=0, int pageNumber=0)
        {
            return GetEntityList<T>((dbquery as DalQuery<T>).QueryResult, nolock, mEntityMap, rowCount, pageNumber);
        }
        public IList<TResult> GetList<TResult>(IDalQuery<T> dbquery, bool nolock = false, int rowCount = 0, int pageNumber = 0)
            where TResult : new()
        {
            return GetEntityList<TResult>((dbquery as DalQuery<T>).QueryResult, nolock, GetSubEntityMap<TResult>(), rowCount, pageNumber);
        }
        public IList<T> GetList(ILambdaQuery<T> query, bool nolock = false, int rowCount = 0, int pageNumber = 0)
        {
            // The LambdaQuery builds the whole select, including joins, no-lock hint and paging;
            // the returned command is handed to GetEntityList, which disposes it.
            return GetEntityList<T>(mEntityMap, (query as LambdaQuery<T>).GetSelectCommand(mDb, nolock, rowCount, pageNumber));
        }
        private IList<TResult> GetEntityList<TResult>(QueryResult query, bool nolock, EntityMap em, int rowCount = 0, int pageNumber = 0)
            where TResult : new()
        {
            // rowCount and pageNumber default to 0, which DalCommon receives as no limit and no
            // paging for the plain GetList overloads.
            return GetEntityList<TResult>(
                em, 
                DalCommon.GetSelectCommand(em, mDb, query, nolock, false, rowCount, pageNumber));

        }
        private IList<TResult> GetEntityList<TResult>(EntityMap em, DbCommand cmd)
            where TResult:new()
        {
            CheckDb();
            // Takes ownership of cmd and disposes it, although the caller created it.
            using (cmd)
            {
                IList<TResult> result = new List<TResult>();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // One buffer sized to the map's property count is reused for every row;
                    // GetEntity copies the values into a new object before the next Read
                    // overwrites them.
                    object[] values = new object[em.PropertyMap.Count];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        result.Add(GetEntity<TResult>(values, em));
                    }

                }
                // Detaches the query's parameter objects from the command so the same query can be
                // executed again.
                cmd.Parameters.Clear();
                return result;
            }
        }
        #endregion
        #endregion
        #region IDisposable成员

        /// <summary>
        /// Only drops references; the provider is not closed here, and later guarded calls throw
        /// through CheckDb.
        /// </summary>
        public void Dispose()
        {
            mDb = null;
            mEntityMap = null;
        }

        #endregion

        #region IDal 成员
        /// <summary>
        /// 获得DalQuery对象
        /// </summary>
        /// <returns></returns>
        public IDalQuery<T> GetDalQuery()
        {
            DalQuery<T> q = new DalQuery<T>(mDb.ProviderInfo);
            // The new query is passed to the provider's AddDbAdmin before it is returned to the
            // caller.
            mDb.AddDbAdmin(q);
            return q;
        }
        /// <summary>
        /// 获得LambdaQuery对象
        /// </summary>
        /// <returns></returns>
        public ILambdaQuery<T> GetLambdaQuery()
        {
            LambdaQuery<T> q = new LambdaQuery<T>(mDb.ProviderInfo);
            mDb.AddDbAdmin(q);
            return q;
        }
        #endregion
    }
}
