/*
 * Holds SQL formatting strings and ADO.NET factories for each provider, built once in the static
 * constructor for SQL Server only. Extension methods on ProviderInfo expose them and throw for any
 * provider without an entry. It also keeps per-thread dictionaries of connections and transactions
 * keyed by database key, created lazily by Conn and Tran. ConnOpen and ConnClose act only on
 * connections already placed in Conn on the calling thread.
 */
using System;
using System.Collections.Generic;
using Obmetra.FrameWork7.Services.ORM;
using System.Data.Common;
namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 数据库通用类，连接类，数据库执行类
    /// </summary>
    internal static class ProviderCommon
    {
        #region 连接定义
        /// <summary>
        /// 默认的超时时间
        /// </summary>
        private static int mCommandTimeOut = 0;
        /// <summary>
        /// Both maps are filled only in the static constructor and only read afterwards.
        /// </summary>
        private static IDictionary<ProviderInfo, DbProviderFactory> mDbFactory;
        private static IDictionary<ProviderInfo, ComandInfo> mCommandInfo;
        /// <summary>
        /// 静态方法，构造函数
        /// 第三方数据库提供程序，连接信息
        /// </summary>
        static ProviderCommon()
        {
            mCommandInfo = new Dictionary<ProviderInfo, ComandInfo>();
            mCommandInfo.Add(
                ProviderInfo.SqlServer,
                new ComandInfo()
                {
                    FieldFormat = "[{0}]",
                    ParaFormat = "@{0}",
                    ParaFormatSP = "@{0}",
                    GetIdentitySql = "Select SCOPE_IDENTITY() As [AutoId];",
                    EncryptSql = "EncryptByKey(Key_GUID('mbskey_cusdata'),{0})",
                    DecryptSql = "CONVERT(nvarchar(800),DecryptByKey([{0}])) As [{0}]",
                    OpenKeySql = "OPEN SYMMETRIC KEY mbskey_cusdata DECRYPTION BY CERTIFICATE cert_mbs;",
                    NoLockSql = " WITH(NOLOCK)"
                }
            );
            
            mDbFactory = new Dictionary<ProviderInfo, DbProviderFactory>();
            // GetFactory looks the invariant name up among the registered ADO.NET providers; if it
            // is missing, the exception escapes the static constructor and every later use of this
            // class fails with TypeInitializationException.
            mDbFactory.Add(
                ProviderInfo.SqlServer,
                DbProviderFactories.GetFactory(GetProviderName(ProviderInfo.SqlServer))
            );
        }
        /// <summary>
        /// 返回 DbProviderFactory 类字符串
        /// </summary>
        /// <param name="pi"></param>
        /// <returns></returns>
        private static String GetProviderName(ProviderInfo pi) {
            switch (pi)
            {
                case ProviderInfo.SqlServer:
                    return "System.Data.SqlClient";
                // Any provider other than SQL Server has no invariant name here and gets null.
                default: return null;
            }
        }
        /// <summary>
        /// 获取数据库提供程序信息
        /// </summary>
        /// <param name="providerName"></param>
        /// <returns></returns>
        internal static ProviderInfo GetProviderInfo(String providerName)
        {
            // The match is exact and case-sensitive; any other name, including null, throws.
            switch (providerName)
            {
                case "SqlServer":
                    return ProviderInfo.SqlServer;
                default: throw new Exception("不支持的数据库:" + providerName);
            }
        }
        /// <summary>
        /// 获取第三方数据访问程序
        /// </summary>
        /// <param name="pi"></param>
        /// <returns></returns>
        public static DbProviderFactory GetDbProviderFactory(this ProviderInfo pi)
        {
            // Checking ContainsKey first gives an error that names the unknown provider, instead
            // of a KeyNotFoundException.
            if (!mDbFactory.ContainsKey(pi))
            {
                throw new Exception("不支持的数据库:" + pi.ToString());
            }
            return mDbFactory[pi];
        }
        /// <summary>
        /// 获取SQL字符串特殊字符
        /// </summary>
        /// <param name="pi"></param>
        /// <returns></returns>
        public static ComandInfo GetComandInfo(this ProviderInfo pi)
        {
            if (!mCommandInfo.ContainsKey(pi))
            {
                throw new Exception("不支持的数据库:" + pi.ToString());
            }
            return mCommandInfo[pi];
        }
        /// <summary>
        /// 超时时间
        /// </summary>
        /// <returns></returns>
        public static int GetCommandTimeOut
        {
            get { 
                // Returns the field's initial value of 0, since no member here assigns it.
                return mCommandTimeOut;
            }
        }
        #endregion 连接定义

        #region 数据库操作
        /// <summary>
        /// 数据库的连接池
        /// </summary>
        [ThreadStatic]
        private static IDictionary<String, DbConnection> mConn;
        public static IDictionary<String, DbConnection> Conn
        {
            get
            {
                // A [ThreadStatic] field is not initialised on each thread, so each thread creates
                // its own dictionary on first access, and one thread's connections are invisible
                // to the others.
                if (mConn == null)
                {
                    mConn = new Dictionary<string, DbConnection>();
                }
                return mConn;
            }
        }
        /// <summary>
        /// 打开连接
        /// </summary>
        /// <param name="dbkey"></param>
        /// <returns></returns>
        public static DbConnection ConnOpen(String dbkey)
        {
            // Reads the field directly, so it returns null on a thread that never accessed Conn,
            // and also for an unknown key.
            if (mConn == null)
            {
                return null;
            }
            if (mConn.ContainsKey(dbkey))
            {
                DbConnection conn = mConn[dbkey];
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    // A connection in a state other than Open or Closed, such as Broken, is closed
                    // first, because Open may only be called on a closed connection.
                    if (conn.State != System.Data.ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    conn.Open();
                }
                return conn;
            }
            return null;
        }
        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        /// <param name="dbkey"></param>
        /// <returns></returns>
        public static void ConnClose(String dbkey)
        {
            if (mConn == null)
            {
                return ;
            }
            if (mConn.ContainsKey(dbkey))
            {
                DbConnection conn = mConn[dbkey];
                // The connection is closed but stays in the dictionary, so a later ConnOpen with
                // the same key reopens it.
                if (conn.State != System.Data.ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 数据库的事务池
        /// </summary>
        [ThreadStatic]
        private static IDictionary<String, DbTransaction> mTran;
        public static IDictionary<String, DbTransaction> Tran
        {
            get
            {
                // Created lazily per thread in the same way as Conn, so transactions are tracked
                // separately on each thread by database key.
                if (mTran == null)
                {
                    mTran = new Dictionary<string, DbTransaction>();
                }
                return mTran;
            }
        }
        
        #endregion 数据库操作

    }
 
}
