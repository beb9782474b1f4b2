/*
 * Resolves connection settings for a database key and manages a connection and an optional
 * transaction for that key. Both are kept in shared ProviderCommon tables indexed by the key, so
 * every DbProvider created for the same key uses one connection object. Init must run first: it
 * reads the obmetraOrm section, falls back to the default configer when the section or the entry's
 * Type is missing, and registers a connection the first time a key is seen. GetDal and GetAdoQuery
 * register the data objects they hand out. Dispose rolls back an unfinished transaction, closes
 * the shared connection unless a transaction is still listed for the key, and disposes those
 * registered objects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using Obmetra.FrameWork7.ORM.Config;
using Obmetra.FrameWork7.Services;
using Obmetra.FrameWork7.Services.Config;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM
{
    public class DbProvider : IDbProvider,IDisposable
    {
        /// <summary>
        /// Starts at 60 and is replaced in Init only by a configured value greater than 0.
        /// </summary>
        private int mCommandTimeout=60;
        private string mDbKey;
        /// <summary>
        /// Objects disposed together with this provider: Dal&lt;T&gt; instances keyed by the entity
        /// type's full name, and other objects keyed by a new GUID string. It is set to null in
        /// Dispose, so a disposed provider cannot hand out more objects.
        /// </summary>
        private IDictionary<string, IDisposable> mDbAdmin = new Dictionary<string, IDisposable>();
        /// <summary>
        /// Holds only a transaction that this instance started; it stays null if Begin found one
        /// already listed for the key.
        /// </summary>
        private DbTransaction mTran;
        private ProviderInfo  mProviderInfo;

        /// <summary>
        /// 初始化化数据库访问对象
        /// </summary>
        /// <param name="dbkey"></param>
        /// <returns></returns>
        public IDbProvider Init(string dbkey)
        {
            ConnInfo ci = null;
            this.mDbKey = dbkey;

            // If the section is absent or is not a ConfigSetting, the result is null and the
            // settings come from the default configer.
            ConfigSetting setting = ConfigurationManager.GetSection("obmetraOrm") as ConfigSetting;
            if (setting == null)
            {
                IConfiger config = ServiceFactory.GetDefaultConfiger();
                ci = config.Get<ConnInfo>(dbkey);

            }
            else {
                DbConfigElement db = setting.DbConfigs[dbkey];
                // An entry whose Type is blank also falls back to the configer, even when it has a
                // connection string.
                if (db != null && !string.IsNullOrWhiteSpace(db.Type))
                {

                    ci = new ConnInfo();
                    ci.ConnectionString = db.ConnStr;
                    ci.Provider = ProviderCommon.GetProviderInfo(db.Type);

                }else 
                {
                    IConfiger config = ServiceFactory.GetDefaultConfiger();
                    ci = config.Get<ConnInfo>(dbkey);

                }


            }

            if (ci == null)
            {
                throw new Exception("无法获取数据库连接信息");
            }

            // Only the first provider for a key creates the connection, and later ones reuse it,
            // so a changed ci.ConnectionString has no effect once the key is registered.
            if (!ProviderCommon.Conn.ContainsKey(this.mDbKey))
            {
                DbProviderFactory df = ProviderCommon.GetDbProviderFactory(ci.Provider);
                DbConnection conn = df.CreateConnection();
                conn.ConnectionString = ci.ConnectionString;
                ProviderCommon.Conn.Add(this.mDbKey, conn);
            }

            this.mProviderInfo = ci.Provider;

            // For example, a configured 30 replaces the default 60, while 0 or a negative value
            // keeps 60.
            if (ci.CommandTimeout > 0) {
                this.mCommandTimeout = ci.CommandTimeout;
            
            }
            return this;
        }

        /// <summary>
        /// A transaction is started on the shared connection only if none is listed for the key.
        /// Otherwise mTran stays null here, so this instance's Commit and Rollback do nothing and
        /// the provider that began the transaction must finish it.
        /// </summary>
        public void Begin()
        {
            if (!ProviderCommon.Tran.ContainsKey(mDbKey))
            {
                mTran = ProviderCommon.ConnOpen(mDbKey).BeginTransaction();
                ProviderCommon.Tran.Add(mDbKey, mTran);
            }
        }

        public void Commit()
        {
            if(mTran!=null){
                mTran.Commit();
                CloseTran();
        }
        }
        public void Rollback()
        {
            if(mTran!=null)
            {
                mTran.Rollback();
                CloseTran();
            }
        }

        /// <summary>
        /// The key is removed from the shared table, so Tran on other providers returns null and
        /// Dispose can close the connection again; the connection itself stays open here.
        /// </summary>
        private void CloseTran()
        {
            if(mTran!=null)
            {
                ProviderCommon.Tran.Remove(mDbKey);
                mTran.Dispose();
                mTran = null;
            }
        }

        /// <summary>
        /// 获取数据访问对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IDal<T> GetDal<T>() where T : class, new()
        {
            // Cached per entity type, so repeated calls for the same T on one provider return the
            // same Dal<T>.
            string key = typeof(T).FullName;
            if (mDbAdmin.ContainsKey(key))
            {
                return mDbAdmin[key] as Dal<T>;
            }
            Dal<T> adm = new Dal<T>(this);
            mDbAdmin.Add(key, adm);
            return adm;
        }

        /// <summary>
        /// 获取查询语句
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IQuery<T> GetQuery<T>()where T:class,new()
        {
            return new Query<T>(this);
        }


        /// <summary>
        /// Each call makes a new AdoQuery and registers it under a fresh GUID, so Dispose releases
        /// it.
        /// </summary>
        public IAdoQuery GetAdoQuery()
        {
            AdoQuery aq = new AdoQuery(this);
            this.AddDbAdmin(aq);
            return aq;
        }


        internal ProviderInfo ProviderInfo {
            get {
                return this.mProviderInfo;
            }
        }

        internal string DbKey { get { return this.mDbKey; } }

        internal int CommandTimeout { get {
            return this.mCommandTimeout;
        
        } }
        internal void AddDbAdmin( IDisposable admin)
        {
            this.mDbAdmin.Add(Guid.NewGuid().ToString(), admin);
        }

        /// <summary>
        /// Reads the shared table instead of mTran, so it also returns a transaction begun by
        /// another provider on the same key.
        /// </summary>
        internal DbTransaction Tran
        {
            get
            {
                if (!ProviderCommon.Tran.ContainsKey(this.mDbKey))
                    return null;
                else
                    return ProviderCommon.Tran[this.mDbKey];
            }
        }

        public void Dispose()
        {
            if (this.mTran != null)
            {
                //事务开启后没有提交或回滚（如中途出错），回滚后照常释放连接和数据对象
                this.Rollback();
            }

            // Closing is skipped while any transaction is listed for the key, because that
            // transaction uses the shared connection. A provider whose Init never ran has no key
            // and skips this step.
            if (!string.IsNullOrWhiteSpace(this.mDbKey) && ( !ProviderCommon.Tran.ContainsKey(this.mDbKey))) {

                ProviderCommon.ConnClose(this.mDbKey);
            }
            // Entries are disposed during the loop, and the dictionary itself is only changed
            // afterwards by Clear.
            foreach (string key in this.mDbAdmin.Keys)
            {
                this.mDbAdmin[key].Dispose();
            }

            this.mDbAdmin.Clear();
            // Dispose is meant to run once: after this, GetDal, GetAdoQuery or another Dispose
            // meets a null dictionary.
            this.mDbAdmin = null;
        }
    }
}
