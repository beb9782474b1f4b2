/*
 * Stand-in for SQL Server, which can't be had here: a command that rewrites the T-SQL that the
 * ORM library writes into SQLite's (TOP n becomes LIMIT n, WITH(NOLOCK) goes, SCOPE_IDENTITY()
 * becomes last_insert_rowid(), '%'+x and x+'%' join with ||, CONVERT(type, x) and INT IDENTITY keys take
 * SQLite's form, OPEN SYMMETRIC KEY opens the key on the connection) and hands back every value
 * typed by its column's declared type, as SQL Server's client does. It keeps procedures: CREATE
 * PROCEDURE name AS body stores the body in the file's StoredProcedures table, and a command of
 * CommandType.StoredProcedure runs it statement by statement, where SET @name = expression gives
 * that parameter its value. As SQL Server's client does, it refuses to run with a parameter that
 * another command's collection still holds.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServerCommand : SqliteCommand
    {
        private static readonly Regex mOpenKey = new Regex(@"OPEN\s+SYMMETRIC\s+KEY\s+(\w+)\s+DECRYPTION\s+BY\s+CERTIFICATE\s+\w+\s*;?", RegexOptions.IgnoreCase);
        private static readonly Regex mCreateProcedure = new Regex(@"^\s*CREATE\s+PROC(EDURE)?\s+(\w+)\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex mSet = new Regex(@"^\s*SET\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private CommandType mCommandType = CommandType.Text;

        public override CommandType CommandType
        {
            get { return mCommandType; }
            set { mCommandType = value; }
        }

        public override int ExecuteNonQuery()
        {
            Match procedure = mCreateProcedure.Match(CommandText);
            if (procedure.Success)
            {
                using (SqliteCommand cmd = Inner("CREATE TABLE IF NOT EXISTS StoredProcedures (Name TEXT PRIMARY KEY, Body TEXT);"
                    + "INSERT OR REPLACE INTO StoredProcedures VALUES (@name, @body);"))
                {
                    cmd.Parameters.AddWithValue("@name", procedure.Groups[2].Value);
                    cmd.Parameters.AddWithValue("@body", procedure.Groups[3].Value);
                    return cmd.ExecuteNonQuery();
                }
            }
            if (CommandType == CommandType.StoredProcedure)
            {
                ExecuteDbDataReader(CommandBehavior.Default).Dispose();
                return -1;
            }
            using (SqliteCommand cmd = Inner(Translate(CommandText)))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            DataSet result = new DataSet();
            if (CommandType == CommandType.StoredProcedure)
            {
                RunProcedure(result);
            }
            else if (mCreateProcedure.IsMatch(CommandText))
            {
                ExecuteNonQuery();
            }
            else
            {
                using (SqliteCommand cmd = Inner(Translate(CommandText)))
                {
                    Load(cmd, result);
                }
            }
            if (result.Tables.Count == 0)
            {
                result.Tables.Add();
            }
            return result.CreateDataReader();
        }

        /// <summary>
        /// Runs the stored body of the procedure named by CommandText.
        /// </summary>
        private void RunProcedure(DataSet result)
        {
            string body;
            using (SqliteCommand cmd = Inner("SELECT Body FROM StoredProcedures WHERE Name = @name"))
            {
                cmd.Parameters.AddWithValue("@name", CommandText);
                body = cmd.ExecuteScalar() as string;
            }
            if (body == null)
            {
                throw new InvalidOperationException("Could not find stored procedure '" + CommandText + "'.");
            }
            foreach (string statement in body.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(statement))
                {
                    continue;
                }
                Match set = mSet.Match(statement);
                int table = result.Tables.Count;
                using (SqliteCommand cmd = Inner(Translate(set.Success ? "SELECT " + set.Groups[2].Value : statement)))
                {
                    Load(cmd, result);
                }
                if (set.Success)
                {
                    Parameters[set.Groups[1].Value].Value = result.Tables[table].Rows[0][0];
                    result.Tables.RemoveAt(table);
                }
            }
        }

        /// <summary>
        /// Rewrites T-SQL into SQLite's, opening the symmetric key that the text opens.
        /// </summary>
        private string Translate(string sql)
        {
            foreach (Match key in mOpenKey.Matches(sql))
            {
                ((SqlServerConnection)Connection).OpenKey(key.Groups[1].Value, Transaction);
            }
            sql = mOpenKey.Replace(sql, "");
            sql = Regex.Replace(sql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s+(\d+)\s+([^;]*)", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"SCOPE_IDENTITY\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"'%'\s*\+", "'%'||");
            sql = Regex.Replace(sql, @"\+\s*'%'", "||'%'");
            sql = Regex.Replace(sql, @"\bCONVERT\(\s*(\w+)(\(\s*\d+\s*\))?\s*,", "CONVERT('$1',", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bINT(EGER)?\s+IDENTITY(\(\s*\d+\s*,\s*\d+\s*\))?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A SQLite command for the text, on this command's connection and transaction, with
        /// this command's parameter values.
        /// </summary>
        private SqliteCommand Inner(string sql)
        {
            SqliteCommand cmd = new SqliteCommand(sql, Connection, Transaction);
            foreach (SqliteParameter p in Parameters)
            {
                if (p is SqlServerParameter sp)
                {
                    if (sp.Owner != null && sp.Owner != this && sp.Owner.Parameters.Contains(sp))
                    {
                        throw new ArgumentException("The SqlParameter is already contained by another SqlParameterCollection.");
                    }
                    sp.Owner = this;
                }
                cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// Adds a table for each result set, each column typed by its declared type.
        /// </summary>
        private static void Load(SqliteCommand cmd, DataSet result)
        {
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }
                    DataTable table = result.Tables.Add();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(table.Columns.Contains(reader.GetName(i)) ? null : reader.GetName(i), GetType(reader.GetDataTypeName(i)));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = reader.IsDBNull(i) ? DBNull.Value : ToType(reader.GetValue(i), table.Columns[i].DataType);
                        }
                        table.Rows.Add(values);
                    }
                }
                while (reader.NextResult());
            }
        }

        private static Type GetType(string declaredType)
        {
            switch (declaredType.ToUpperInvariant())
            {
                case "INT":
                case "INTEGER":
                    return typeof(int);
                case "BIGINT":
                    return typeof(long);
                case "BIT":
                    return typeof(bool);
                case "DATETIME":
                    return typeof(DateTime);
                case "DECIMAL":
                case "MONEY":
                    return typeof(decimal);
                case "UNIQUEIDENTIFIER":
                    return typeof(Guid);
                case "NVARCHAR":
                case "TEXT":
                    return typeof(string);
                case "REAL":
                case "FLOAT":
                    return typeof(double);
                default:
                    return typeof(object);
            }
        }

        private static object ToType(object value, Type type)
        {
            if (type == typeof(object))
            {
                return value;
            }
            if (type == typeof(Guid))
            {
                return value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
