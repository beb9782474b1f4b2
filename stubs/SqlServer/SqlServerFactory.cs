/*
 * Stand-in for SQL Server, which can't be had here: the provider factory that the application
 * registers under the invariant name System.Data.SqlClient. It hands the work to
 * Microsoft.Data.Sqlite on the database file that the connection string names; its commands
 * rewrite the T-SQL that the ORM library writes into SQLite's and hand values back typed as
 * SQL Server's client does.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// The factory to register with DbProviderFactories.RegisterFactory("System.Data.SqlClient", ...).
    /// </summary>
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SqlServerParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqlServerDataAdapter();
        }
    }

    /// <summary>
    /// A parameter that takes every direction, as SQL Server's does; SQLite's takes Input alone.
    /// </summary>
    public class SqlServerParameter : SqliteParameter
    {
        private ParameterDirection mDirection = ParameterDirection.Input;

        /// <summary>
        /// The command that last ran with this parameter.
        /// </summary>
        internal SqlServerCommand Owner { get; set; }

        public override ParameterDirection Direction
        {
            get { return mDirection; }
            set { mDirection = value; }
        }
    }

    /// <summary>
    /// Fills a DataSet from the result sets of its select command.
    /// </summary>
    public class SqlServerDataAdapter : DbDataAdapter
    {
    }
}
