/*
 * Static helpers turn an EntityMap together with a QueryResult or an entity object into
 * ready-to-run DbCommands for insert, update, select, count, sum and delete, and convert loose
 * values to property types. Every builder except GetSumCommand gets its connection, timeout and
 * transaction from CreateCommand. Dialect pieces come from the provider's ComandInfo: parameter
 * and field formats, the NOLOCK hint, the identity query, key opening and the encrypt and decrypt
 * wrappers. Encrypted columns are written through EncryptSql and read through DecryptSql, with
 * OpenKeySql placed in front of the statement. Optimistic versioning binds the current version in
 * the WHERE and the incremented one as NewVersionValue.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Text;
using Obmetra.FrameWork7.ORM.Linq;
using Obmetra.FrameWork7.Services.ORM;
using DbParameter = System.Data.Common.DbParameter;

namespace Obmetra.FrameWork7.ORM
{
	internal class DalCommon
	{
		/// <summary>
		/// Refreshes the values of parameters already in the command from an entity, matching each
		/// by its formatted field name; mapped fields with no such parameter are skipped. Null
		/// property values become DBNull.
		/// </summary>
		public static void SetDbParaValue(EntityMap em, ProviderInfo pi, object entity, DbCommand cmd)
		{
			ComandInfo ci = pi.GetComandInfo();

			int index = -1;

			foreach (PropertyMap pm in em.PropertyMap.Values)
			{
				if (pm.FieldType == FieldType.NoMappingDb)
					continue;
				index = cmd.Parameters.IndexOf(GetFormatPara(ci, pm.FieldName));
				if (index != -1)
				{
					cmd.Parameters[index].Value = pm.Get(entity) ?? DBNull.Value;
				}
				// For the version field it also sets NewVersionValue to the current value plus
				// one, so version 4 gives 5. The cast needs the property to hold a boxed int.
				index = pm.FieldType == FieldType.Version ? cmd.Parameters.IndexOf(GetFormatPara(ci, "NewVersionValue")) : -1;
				if (index != -1)
				{
					cmd.Parameters[index].Value = (int)pm.Get(entity) + 1;
				}
			}

		}

		/// <summary>
		/// Skips unmapped and Id fields and builds the column list and the VALUES list in the same
		/// order. For example, Name and an encrypted Pwd give "(Name,Pwd) VALUES
		/// (p,EncryptSql(p))", using each field's formatted names. With getId set and an auto id
		/// field mapped, the dialect's identity query follows the insert's semicolon.
		/// </summary>
		public static DbCommand GetInsertCommand(EntityMap em, DbProvider dp, object entity, bool getId)
		{
			CheckEntity(em);

			ComandInfo ci = dp.ProviderInfo.GetComandInfo();
			DbCommand cmd = CreateCommand(dp);

			StringBuilder sqlField = new StringBuilder("INSERT INTO " + em.TableName + " ", 1024);
			StringBuilder sqlValue = new StringBuilder("VALUES ", 1024);

			string fieldpara = null;

			int c = 0;
			foreach (PropertyMap pm in em.PropertyMap.Values)
			{
				if ((pm.FieldType == FieldType.NoMappingDb) || (pm.FieldType == FieldType.Id))
					continue;

				fieldpara = GetFormatPara(ci, pm.FieldName);
				if (pm.FieldType == FieldType.Encrypt)
				{
					fieldpara = string.Format(ci.EncryptSql, fieldpara);
				}

				// The first column opens the parentheses; the closing ones are appended when the
				// statement is assembled.
				sqlField.Append(c > 0 ? "," : "(").Append(GetFormatField(ci, pm.FieldName));
				sqlValue.Append(c > 0 ? "," : "(").Append(fieldpara);

				AddDbPara(entity, ci, cmd, pm);

				c++;
			}
			StringBuilder sql = new StringBuilder(2048);
			if (em.NeedEncrypt)
			{
				sql.Append(ci.OpenKeySql);
			}

			sql.Append(sqlField).Append(") ").Append(sqlValue).Append(");");
			if (getId && !string.IsNullOrWhiteSpace(em.AutoIdField))
			{
				sql.Append(ci.GetIdentitySql);
			}

			cmd.CommandText = sql.ToString();
			return cmd;
		}

		/// <summary>
		/// Sets only the columns keyed in UpdateArguments, whose keys must be property names. Each
		/// value is bound under its formatted field name, with null bound as DBNull, and the
		/// query's parameters are appended after. The key-opening SQL is prefixed only when at
		/// least one updated column is encrypted. This overload does not call CheckEntity.
		/// </summary>
		public static DbCommand GetUpdateCommand(EntityMap em, DbProvider dp, QueryResult query)
		{
			StringBuilder sb = new StringBuilder("UPDATE " + em.TableName + " SET ", 512);
			ComandInfo ci = dp.ProviderInfo.GetComandInfo();
			DbCommand cmd = CreateCommand(dp);
			PropertyMap pm;
			bool needEncrypt = false;
			int c = 0;
			string fieldpara = null;
			DbParameter dp2;
			foreach (string key in query.UpdateArguments.Keys)
			{
				pm = em.PropertyMap[key];
				fieldpara = GetFormatPara(ci, pm.FieldName);
				if (pm.FieldType == FieldType.Encrypt)
				{
					needEncrypt = true;
				}

				sb.Append(c > 0 ? "," : "").Append(GetFormatField(ci, pm.FieldName)).Append("=").Append(
					pm.FieldType != FieldType.Encrypt ? fieldpara : string.Format(ci.EncryptSql, fieldpara));
				dp2 = cmd.CreateParameter();
				dp2.ParameterName = fieldpara;
				dp2.DbType = pm.DbType;
				dp2.Value = query.UpdateArguments[key] ?? DBNull.Value;
				cmd.Parameters.Add(dp2);
				c++;
			}

			sb.Append(" WHERE ").Append(query.WhereSql);
			for (int i = 0; i < query.Parameters.Count; i++)
			{
				cmd.Parameters.Add(query.Parameters[i]);
			}
			if (needEncrypt)
			{
				cmd.CommandText = ci.OpenKeySql + sb.ToString();
			}
			else
			{
				cmd.CommandText = sb.ToString();
			}
			return cmd;

		}

		/// <summary>
		/// Updates every mapped column except unmapped and Identity ones from the entity. The
		/// version column is set from the NewVersionValue parameter, which is added after the loop
		/// instead of in it. Without a query the row is matched on the primary key; otherwise the
		/// query's WHERE and parameters are used.
		/// </summary>
		public static DbCommand GetUpdateCommand(EntityMap em, DbProvider dp, object entity,
			QueryResult query = null)
		{
			CheckEntity(em);

			StringBuilder sb = new StringBuilder(2048);
			ComandInfo ci = dp.ProviderInfo.GetComandInfo();
			DbCommand cmd = CreateCommand(dp);

			if (em.NeedEncrypt)
			{
				sb.Append(ci.OpenKeySql);
			}
			sb.Append("UPDATE ").Append(em.TableName).Append(" SET ");

			int c = 0;
			string fieldpara = null;
			foreach (PropertyMap pm in em.PropertyMap.Values)
			{
				if ((pm.FieldType == FieldType.NoMappingDb) || (pm.FieldType == FieldType.Identity))
					continue;
				fieldpara = GetFormatPara(ci, pm.FieldType == FieldType.Version ? "NewVersionValue" : pm.FieldName);
				if (pm.FieldType == FieldType.Encrypt)
				{
					fieldpara = string.Format(ci.EncryptSql, fieldpara);
				}
				sb.Append(c > 0 ? "," : "").Append(GetFormatField(ci, pm.FieldName)).Append("=").Append(fieldpara);

				if (pm.FieldType != FieldType.Version)
				{
					AddDbPara(entity, ci, cmd, pm);
				}
				c++;
			}

			if (query == null)
			{
				sb.Append(" WHERE ").Append(GetFormatField(ci, em.PrimaryKey)).Append("=").Append(GetFormatPara(ci, em.PrimaryKey));
				// The key's parameter is added here only when the key is the auto id field;
				// otherwise the WHERE uses the parameter the SET loop already added for the key
				// column.
				if (em.PrimaryKey == em.AutoIdField)
				{

					AddDbPara(entity, ci, cmd, em.PropertyMap[em.PrimaryKey]);
				}
			}
			else
			{
				sb.Append(" WHERE ").Append(query.WhereSql);
				for (int i = 0; i < query.Parameters.Count; i++)
				{
					cmd.Parameters.Add(query.Parameters[i]);
				}
			}
			// If the stored version is 7, this binds NewVersionValue to 8 and adds "AND Version =
			// 7". A row changed by someone else since it was read is therefore not updated. The
			// version property must hold an int.
			if (!string.IsNullOrWhiteSpace(em.VersionField))
			{
				PropertyMap versionfield = em.PropertyMap[em.VersionField];
				int ver = (int)versionfield.Get(entity);
				fieldpara = GetFormatPara(ci, "NewVersionValue");
				DbParameter dp3 = cmd.CreateParameter();
				dp3.ParameterName = fieldpara;
				dp3.DbType = versionfield.DbType;
				dp3.Value = ver + 1;
				cmd.Parameters.Add(dp3);
				fieldpara = GetFormatPara(ci, em.VersionField);
				sb.Append(" AND ").Append(GetFormatField(ci, em.VersionField)).Append("=").Append(fieldpara);
				dp3 = cmd.CreateParameter();
				dp3.ParameterName = fieldpara;
				dp3.DbType = versionfield.DbType;
				dp3.Value = ver;
				cmd.Parameters.Add(dp3);
			}

			cmd.CommandText = sb.ToString();
			return cmd;
		}

		/// <summary>
		/// Reads one column, the named key property, from the first row matching the query. The
		/// key-opening SQL is prefixed and the column is decrypted when that property is encrypted.
		/// The NOLOCK hint still lands directly after the table name, before WHERE.
		/// </summary>
		public static DbCommand GetSelectCommand(EntityMap em, DbProvider dp, QueryResult query, bool nolock, string key)
		{

			ComandInfo ci = dp.ProviderInfo.GetComandInfo();
			DbCommand cmd = CreateCommand(dp);
			PropertyMap pm = em.PropertyMap[key];
			var sql = new StringBuilder(pm.FieldType == FieldType.Encrypt ? ci.OpenKeySql : "", 256);
			sql.Append("SELECT TOP 1 ");
			sql.Append(GetFormatField(ci, pm));
			sql.Append(" FROM ").Append(em.TableName);

			for (int i = 0; i < query.Parameters.Count; i++)
			{
				cmd.Parameters.Add(query.Parameters[i]);
			}
			sql.Append(nolock ? ci.NoLockSql : "");
			sql.Append("  WHERE ").Append(query.WhereSql);
			cmd.CommandText = sql.ToString();
			return cmd;
		}


		/// <summary>
		/// Paging needs an OrderBySql whenever rowCount is set, and a rowCount whenever pageNumber
		/// is set. A single row uses TOP 1; otherwise TOP rowCount applies for pages 0 and 1. On
		/// SQL Server, page 3 with rowCount 10 selects RowNo BETWEEN 21 AND 30. WHERE is omitted
		/// when WhereSql is empty.
		/// </summary>
		public static DbCommand GetSelectCommand(EntityMap em, DbProvider dp, QueryResult query, bool nolock, bool single, int rowCount = 0, int pageNumber = 0)
		{
			if (rowCount > 0 && string.IsNullOrWhiteSpace(query.OrderBySql))
			{
				throw new ArgumentException("分页操作时必须指定排序字段", "query");
			}
			if (pageNumber > 0 && rowCount < 1)
			{
				throw new ArgumentException("分页操作时必须指定每页行数", "rowCount");
			}
			CheckEntity(em);

			var sql = new StringBuilder(2048);
			ComandInfo ci = dp.ProviderInfo.GetComandInfo();
			DbCommand cmd = CreateCommand(dp);

			if (em.NeedEncrypt)
			{
				sql.Append(ci.OpenKeySql);
			}
			if (pageNumber > 1 && dp.ProviderInfo == ProviderInfo.MsSql)
			{
				sql.Append("SELECT * FROM (");
			}

			if (single)
			{
				sql.Append("SELECT TOP 1 ");
			}
			else
			{
				sql.Append("SELECT ");
				if ((rowCount > 0) && (pageNumber < 2))
				{
					sql.Append("TOP ").Append(rowCount).Append(" ");
				}
			}

			int c = 0;
			string field = null;
			foreach (PropertyMap pm in em.PropertyMap.Values)
			{
				// Encrypted columns pass their raw field name to DecryptSql, while the others go
				// through the field format.
				if (pm.FieldType == FieldType.Encrypt)
				{
					field = string.Format(ci.DecryptSql, pm.FieldName);
				}
				else
				{
					field = GetFormatField(ci, pm.FieldName);
				}
				sql.Append(c > 0 ? "," : "").Append(field);
				c++;
			}

			for (int i = 0; i < query.Parameters.Count; i++)
			{
				cmd.Parameters.Add(query.Parameters[i]);
			}
			if (pageNumber > 1 && dp.ProviderInfo == ProviderInfo.MsSql)
			{
				sql.Append(",ROW_NUMBER() OVER (ORDER BY ").Append(query.OrderBySql).Append(") AS RowNo");
			}
			sql.Append(" FROM ").Append(em.TableName).Append(nolock ? ci.NoLockSql : "");
			sql.Append(string.IsNullOrEmpty(query.WhereSql) ? "" : " WHERE " + query.WhereSql);

			if (pageNumber > 1)
			{
				if (dp.ProviderInfo == ProviderInfo.MsSql)
				{
					sql.Append(") as temp where RowNo BETWEEN ").Append((pageNumber - 1) * rowCount + 1)
						.Append(" AND ").Append(pageNumber * rowCount).Append(" ORDER BY RowNo");
				}
			}
			else if (!string.IsNullOrWhiteSpace(query.OrderBySql))
			{
				sql.Append(" ORDER BY ").Append(query.OrderBySql);
			}
			cmd.CommandText = sql.ToString();
			return cmd;
		}

		public static DbCommand GetDeleteCommand(EntityMap em, DbProvider dp, QueryResult query)
		{
			DbCommand cmd = CreateCommand(dp);
			// WHERE and WhereSql are always appended, unlike the count builder, which drops WHERE
			// for an empty condition.
			string sql = "DELETE FROM " + em.TableName + " WHERE " + query.WhereSql;
			for (int i = 0; i < query.Parameters.Count; i++)
			{
				cmd.Parameters.Add(query.Parameters[i]);
			}
			cmd.CommandText = sql;
			return cmd;
		}

		public static DbCommand GetCountCommand(EntityMap em, DbProvider dp,QueryResult query,bool nolock=false)
		{
			DbCommand cmd = CreateCommand(dp);
			ComandInfo ci = dp.ProviderInfo.GetComandInfo();
			string sql = "SELECT COUNT(1) FROM " + em.TableName + (nolock ? ci.NoLockSql : "")
				+ (string.IsNullOrEmpty(query.WhereSql) ? "" : " WHERE " + query.WhereSql);
			for (int i = 0; i < query.Parameters.Count; i++)
			{
				cmd.Parameters.Add(query.Parameters[i]);
			}
			cmd.CommandText = sql;
			return cmd;
		}

		/// <summary>
		/// The field text is inserted as given, not formatted. This command gets its connection and
		/// timeout directly and is assigned no transaction.
		/// </summary>
		public static DbCommand GetSumCommand(EntityMap em, DbProvider dp, QueryResult query, string field)
		{
			DbCommand cmd = dp.ProviderInfo.GetDbProviderFactory().CreateCommand();
			string sql = "SELECT SUM(" + field + ") FROM " + em.TableName + " WHERE " + query.WhereSql;
			for (int i = 0; i < query.Parameters.Count; i++)
			{
				cmd.Parameters.Add(query.Parameters[i]);
			}
			cmd.CommandText = sql;
			cmd.Connection = ProviderCommon.ConnOpen(dp.DbKey);
			cmd.CommandTimeout = ProviderCommon.GetCommandTimeOut;
			return cmd;
		}

		/// <summary>
		/// Returns the value unchanged when it is already exactly the target type, and returns text
		/// for a string target, with null giving an empty string. Other generic targets, such as
		/// Nullable&lt;int&gt;, are unwrapped to their first type argument. Remaining types are
		/// converted by calling their public static Parse(string) through reflection.
		/// </summary>
		public static object AutoConvert(object value, Type type)
		{
			Type valueType = value == null ? null : value.GetType();
			if (value != null && type.Equals(valueType))
			{
				return value;
			}

			string str = Convert.ToString(value);

			if (type.Name == "String")
			{
				return str;
			}
			if (type.IsGenericType)
			{
				type = type.GetGenericArguments()[0];
			}
			// Empty text gives false, null, 0, 0L, 0m or 0d for the listed types. An empty value
			// for int? therefore becomes 0, while an empty DateTime? becomes null. Other types
			// fall through to Parse on the empty text.
			if (str.Length == 0)
			{
				if (type.Equals(typeof(bool)))
				{
					return false;
				}
				if (type.Equals(typeof(DateTime)))
				{
					return null;
				}
				if (type.Equals(typeof(int)))
				{
					return 0;
				}
				if (type.Equals(typeof(Int64)))
				{
					return 0L;
				}
				if (type.Equals(typeof(decimal)))
				{
					return 0m;
				}
				if (type.Equals(typeof(double)))
				{
					return 0d;
				}
			}
			// Integer targets are formatted with "{0:0}" before parsing, so a double of 3.7
			// becomes "4" and then 4.
			if (type.Equals(typeof(int)) || type.Equals(typeof(Int64)) || type.Equals(typeof(byte)))
			{
				var m = type.GetMethod("Parse", new Type[] { typeof(string) });
				return m.Invoke(null, new object[] { string.Format("{0:0}", value) });

			}
			// A numeric source becomes a bool by comparing it with zero, so 2 gives true and 0
			// gives false.
			if (type.Equals(typeof(bool)) && (valueType.Equals(typeof(byte)) || valueType.Equals(typeof(int)) || valueType.Equals(typeof(Int64))))
			{
				return Convert.ToInt64(string.Format("{0:0}", value)) == 0 ? false : true;
			}

			var m1 = type.GetMethod("Parse", new Type[] { typeof(string) });
			return m1.Invoke(null, new object[] { str });
		}

		/// <summary>
		/// A table name is always required; a primary key is required only for Normal entities.
		/// </summary>
		private static void CheckEntity(EntityMap em)
		{
			if (string.IsNullOrWhiteSpace(em.TableName))
			{
				throw new MissingMemberException("实体" + em.TypeFullName + "对应的数据表没有设置");
			}
			if (string.IsNullOrWhiteSpace(em.PrimaryKey) && em.EntityType == EntityType.Normal)
			{
				throw new MissingMemberException("实体" + em.TypeFullName + "对应的主键没有设置");
			}
		}

		/// <summary>
		/// Substitutes the name as {0} in the dialect's parameter format.
		/// </summary>
		public static string GetFormatPara(ComandInfo ci, string fieldName)
		{
			return string.Format(ci.ParaFormat, fieldName);
		}

		/// <summary>
		/// Same substitution using the stored-procedure parameter format.
		/// </summary>
		public static string GetFormatParaSP(ComandInfo ci, string fieldName)
		{
			return string.Format(ci.ParaFormatSP, fieldName);
		}

		public static string GetFormatField(ComandInfo ci, string fieldName)
		{
			return string.Format(ci.FieldFormat, fieldName);
		}

		/// <summary>
		/// Unlike the string overload, this one wraps encrypted columns in the decrypt SQL, using
		/// the raw field name.
		/// </summary>
		public static string GetFormatField(ComandInfo ci, PropertyMap pm)
		{
			if (pm.FieldType == FieldType.Encrypt)
			{
				return string.Format(ci.DecryptSql, pm.FieldName);
			}
			else
			{
				return string.Format(ci.FieldFormat, pm.FieldName);
			}
		}

		/// <summary>
		/// Names the parameter with the formatted field name and takes DbType from the map; null
		/// values are bound as DBNull.
		/// </summary>
		private static void AddDbPara(object entity, ComandInfo ci, DbCommand cmd, PropertyMap pm)
		{
			DbParameter para = cmd.CreateParameter();
			para.ParameterName = GetFormatPara(ci, pm.FieldName);
			para.DbType = pm.DbType;
			para.Value = pm.Get(entity) ?? DBNull.Value;
			cmd.Parameters.Add(para);
		}

		/// <summary>
		/// The connection comes from ProviderCommon.ConnOpen for the provider's key, and the
		/// provider's current transaction, if any, is assigned so the command runs inside it.
		/// </summary>
		internal static DbCommand CreateCommand(DbProvider dp)
		{
			DbCommand cmd = dp.ProviderInfo.GetDbProviderFactory().CreateCommand();
			cmd.Connection = ProviderCommon.ConnOpen(dp.DbKey);
			cmd.CommandTimeout = ProviderCommon.GetCommandTimeOut;
			cmd.Transaction = dp.Tran;
			return cmd;
		}
	}
}
