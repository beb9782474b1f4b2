/*
 * Stand-in for SQL Server, which can't be had here: a connection to the SQLite database file
 * that the connection string names. It keeps the symmetric keys that OPEN SYMMETRIC KEY opens
 * (each made on its first opening and kept in the file's SymmetricKeys table) and gives SQLite
 * the functions Key_GUID, EncryptByKey, DecryptByKey (AES from .NET) and CONVERT.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServerConnection : SqliteConnection
    {
        private readonly Dictionary<string, string> mKeyGuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> mKeys = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public SqlServerConnection()
        {
            CreateFunction("Key_GUID", (string name) => mKeyGuids.TryGetValue(name, out string guid) ? guid : null);
            CreateFunction("EncryptByKey", (string guid, string text) => Encrypt(guid, text));
            CreateFunction("DecryptByKey", (byte[] data) => Decrypt(data));
            CreateFunction("CONVERT", (string type, object value) => value is byte[] bytes ? Encoding.Unicode.GetString(bytes) : value);
        }

        public override SqliteCommand CreateCommand()
        {
            return new SqlServerCommand { Connection = this, Transaction = Transaction, CommandTimeout = DefaultTimeout };
        }

        /// <summary>
        /// Opens the named key for this connection, making it on its first opening.
        /// </summary>
        internal void OpenKey(string name, SqliteTransaction transaction)
        {
            using (SqliteCommand cmd = new SqliteCommand(
                "CREATE TABLE IF NOT EXISTS SymmetricKeys (Name TEXT PRIMARY KEY, KeyGuid TEXT, KeyValue BLOB);"
                + "INSERT OR IGNORE INTO SymmetricKeys VALUES (@name, @guid, @key);"
                + "SELECT KeyGuid, KeyValue FROM SymmetricKeys WHERE Name = @name;", this, transaction))
            {
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@guid", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("@key", RandomNumberGenerator.GetBytes(32));
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    mKeyGuids[name] = reader.GetString(0);
                    mKeys[reader.GetString(0)] = (byte[])reader.GetValue(1);
                }
            }
        }

        /// <summary>
        /// The key's GUID, then the IV, then the AES ciphertext of the text's UTF-16 bytes;
        /// null where the key is not open.
        /// </summary>
        private byte[] Encrypt(string guid, string text)
        {
            if (guid == null || text == null || !mKeys.TryGetValue(guid, out byte[] key))
            {
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] cipher = aes.EncryptCbc(Encoding.Unicode.GetBytes(text), aes.IV);
                byte[] data = new byte[32 + cipher.Length];
                new Guid(guid).ToByteArray().CopyTo(data, 0);
                aes.IV.CopyTo(data, 16);
                cipher.CopyTo(data, 32);
                return data;
            }
        }

        private byte[] Decrypt(byte[] data)
        {
            if (data == null || data.Length < 32 || !mKeys.TryGetValue(new Guid(data.AsSpan(0, 16)).ToString(), out byte[] key))
            {
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return aes.DecryptCbc(data.AsSpan(32), data.AsSpan(16, 16));
            }
        }
    }
}
