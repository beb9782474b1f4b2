/*
 * Builds and runs parameterized SELECT queries, described by an AdoQueryArg, against the table an
 * EntityMap names, and runs stored procedures into a DataSet. QueryData first validates the
 * argument through CheckQueryArg, which may append a default sort field. It then writes the column
 * list with GetSelectSql, adds the sort, the FROM clause and the WHERE clause built by GetWhere
 * and its LIKE and IN helpers, and loads the rows into a DataTable. On page 1 it also runs a COUNT
 * query with its own freshly built filter. The DbProvider given to the constructor supplies the
 * connection, transaction and dialect strings for every command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Obmetra.FrameWork7.Services.ORM;
using DbParameter = System.Data.Common.DbParameter;
using DbParameterCollection = Obmetra.FrameWork7.Services.ORM.DbParameterCollection;

namespace Obmetra.FrameWork7.ORM
{
	/// <summary>
	/// Holds one DbProvider for its whole lifetime; Dispose only drops that reference and closes
	/// nothing itself.
	/// </summary>
	public class AdoQuery : IAdoQuery, IDisposable
	{
		DbProvider mDb;

		public AdoQuery(DbProvider db)
		{
			// A null provider is rejected with an ArgumentNullException that carries no parameter
			// name.
			if (db == null)
			{
				throw new ArgumentNullException();
			}
			this.mDb = db;
		}

		/// <summary>
		/// PageIndex 0 means no paging, and RowCount is the number of rows loaded; TOP still
		/// applies when PageSize is set, so that count is capped by it. PageIndex 1 returns the
		/// first PageSize rows plus a COUNT over the whole filter. PageIndex above 1 on SQL Server
		/// takes a ROW_NUMBER window and leaves RowCount unset. For example, PageIndex 3 with
		/// PageSize 20 selects RowNo BETWEEN 41 AND 60.
		/// </summary>
		public AdoQueryResult QueryData(AdoQueryArg queryArg)
		{
			EntityMap em = this.CheckQueryArg(queryArg);
			var sql = new StringBuilder(1024);
			ComandInfo ci = mDb.ProviderInfo.GetComandInfo();
			DbProviderFactory factory = mDb.ProviderInfo.GetDbProviderFactory();

			var result = new AdoQueryResult();
			this.GetSelectSql(queryArg, em, sql, ci);
			
			string sortStr = string.Empty;
			// Each sort field goes through the dialect's field format and is followed by ASC or
			// DESC, and the entries are joined by commas. The same string feeds both ROW_NUMBER
			// and ORDER BY.
			for (int i = 0; i < queryArg.SortFields.Count; i++)
			{
				sortStr += (i > 0 ? "," : "") + DalCommon.GetFormatField(ci, queryArg.SortFields[i].Field)
					+ (queryArg.SortFields[i].IsASC ? " ASC" : " DESC");
			}
			// RowNo has to sit in the column list before FROM so that the derived table opened in
			// GetSelectSql exposes it to the outer filter. The condition matches the one in
			// GetSelectSql, so the parentheses stay balanced.
			if (queryArg.PageIndex > 1 && mDb.ProviderInfo == ProviderInfo.MsSql)
			{
				sql.Append(",ROW_NUMBER() OVER (ORDER BY ").Append(sortStr).Append(") AS RowNo");

			}
			sql.Append(" FROM ").Append(em.TableName).Append(queryArg.NoLock ? ci.NoLockSql : "");
			using (DbCommand cmd = DalCommon.CreateCommand(mDb))
			{


				// GetWhere adds its parameters to this command, so the command must exist before
				// the WHERE clause is written.
				this.GetWhere(queryArg, em, sql, ci, factory, cmd);
				if (queryArg.PageIndex > 1)
				{
					if (mDb.ProviderInfo == ProviderInfo.MsSql)
					{
						// Closes the derived table and keeps one page of rows, in RowNo order.
						sql.Append(") as temp where RowNo BETWEEN ")
							.Append((queryArg.PageIndex - 1) * queryArg.PageSize + 1).Append(" AND ")
							.Append(queryArg.PageIndex * queryArg.PageSize).Append(" ORDER BY RowNo");
					}
				}
				else if (!string.IsNullOrWhiteSpace(sortStr))
				{
					// Pages past the first are ordered by RowNo instead, so an explicit ORDER BY
					// is added only here.
					sql.Append(" ORDER BY ").Append(sortStr);
				}
				cmd.CommandText = sql.ToString();

				DataTable data = new DataTable();
				// DataTable.Load reads every row, and the reader is disposed before the command.
				using (IDataReader sdr = cmd.ExecuteReader())
				{
					data.Load(sdr);
				}
				result.Data = data;
			}

			// A separate command is used because GetWhere throws when a plain comparison's
			// parameter name already exists in the command, so rebuilding the filter on the first
			// command would fail.
			if (queryArg.PageIndex == 1)
			{
				var countsql = new StringBuilder("SELECT COUNT(1) FROM " + em.TableName + (queryArg.NoLock ? ci.NoLockSql : ""), 256);
				using (DbCommand cmd = DalCommon.CreateCommand(mDb))
				{
					this.GetWhere(queryArg, em, countsql, ci, factory, cmd);
					cmd.CommandText = countsql.ToString();
					result.RowCount = Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
			else if (queryArg.PageIndex == 0)
			{
				result.RowCount = result.Data.Rows.Count;
			}
			return result;
		}

		/// <summary>
		/// Runs the named stored procedure, copying each entry of the collection into a provider
		/// parameter. It fills a DataSet with every result set and returns it as object. Output and
		/// InputOutput values are then written back into the collection by parameter name; a
		/// ReturnValue is written back only when the collection has an entry of that name.
		/// </summary>
		public object ExcuteProc(string name, DbParameterCollection collection = null)
		{
			var factory = mDb.ProviderInfo.GetDbProviderFactory();
			using var cmd = DalCommon.CreateCommand(mDb);
			cmd.CommandText = name;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Clear();
			if (collection != null)
			{
				DbParameter p;
				foreach (Services.ORM.DbParameter item in collection)
				{
					p = factory.CreateParameter();
					p.ParameterName = item.Name;
					p.Direction = item.Direction;
					// Size and DbType are set only when the caller gives them; otherwise the
					// provider decides.
					if (item.Length != null)
					{
						p.Size = item.Length.Value;
					}
					if (item.DbType != null)
					{
						p.DbType = item.DbType.Value;
					}
					p.Value = item.Value;
					cmd.Parameters.Add(p);
				}
			}
			using var adapter = factory.CreateDataAdapter();
			adapter.SelectCommand = cmd;
			DataSet ds = new DataSet();
			// Output values are read only after Fill has consumed every result set, which is when
			// providers populate them.
			adapter.Fill(ds);
			foreach (DbParameter p in cmd.Parameters)
			{
				if (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput)
				{
					collection[p.ParameterName].Value = p.Value;
				}
				if (p.Direction == ParameterDirection.ReturnValue)
				{
					if (collection[p.ParameterName] != null)
					{
						collection[p.ParameterName].Value = p.Value;
					}
				}
			}
			
			return ds;
		}

		/// <summary>
		/// Appends WHERE and then the conditions, joined by AND; field names are written as given,
		/// not through the field format. Condition i binds a parameter formatted from "p" + i. For
		/// example, Name StartWith "ab" followed by Age GreaterThan 30 gives "Name Like p0 AND
		/// Age&gt;p1", with p0 bound to "ab%" and p1 converted to Age's property type.
		/// </summary>
		private void GetWhere(AdoQueryArg queryArg, EntityMap em, StringBuilder sql, ComandInfo ci, DbProviderFactory factory, DbCommand cmd)
		{
			sql.Append(queryArg.WhereFields.Count > 0 ? " WHERE " : "");
			for (var i = 0; i < queryArg.WhereFields.Count; i++)
			{
				WhereField wf = queryArg.WhereFields[i];
				PropertyMap pp = null;
				// Every filtered field must be a mapped property, because the property's type and
				// DbType drive conversion.
				if (!em.PropertyMap.ContainsKey(wf.Field))
				{
					throw new ArgumentException("实体对象" + em.TypeFullName + "不包含属性" + wf.Field);
				}
				pp = em.PropertyMap[wf.Field];
				// The name comes from the condition's position, so the same field can be filtered
				// twice without a name clash.
				string fieldpara = DalCommon.GetFormatPara(ci, "p" + i.ToString());
				bool needPara = true;
				string sqlWhere = i > 0 ? " AND " : "";
				switch (wf.WhereType)
				{
					case WhereType.NotEqual:
						sqlWhere += wf.Field + "<>" + fieldpara;
						break;
					case WhereType.LessThan:
						sqlWhere += wf.Field + "<" + fieldpara;
						break;
					case WhereType.LessThanOrEqual:
						sqlWhere += wf.Field + "<=" + fieldpara;
						break;
					case WhereType.GreaterThan:
						sqlWhere += wf.Field + ">" + fieldpara;
						break;
					case WhereType.GreaterThanOrEqual:
						sqlWhere += wf.Field + ">=" + fieldpara;
						break;
					// LIKE values are bound as strings with the wildcard added around them; any %
					// or _ in the value keeps its LIKE meaning.
					case WhereType.StartWith:
						needPara = false;
						sqlWhere += wf.Field + " Like " + fieldpara;
						this.AddLikePara(factory, cmd, fieldpara, wf.Value + "%");
						break;
					case WhereType.EndWith:
						needPara = false;
						sqlWhere += wf.Field + " Like " + fieldpara;
						this.AddLikePara(factory, cmd, fieldpara, "%" + wf.Value);
						break;
					case WhereType.Contains:
						needPara = false;
						sqlWhere += wf.Field + " Like " + fieldpara;
						this.AddLikePara(factory, cmd, fieldpara, "%" + wf.Value + "%");
						break;
					// IN and NOT IN split the value into one parameter per item; AddInParas
					// returns their comma-joined names.
					case WhereType.In:
						needPara = false;
						sqlWhere += wf.Field + " IN (" + this.AddInParas(factory, cmd, ci, pp, wf, i) + ")";
						break;
					case WhereType.NotIn:
						needPara = false;
						sqlWhere += wf.Field + " NOT IN (" + this.AddInParas(factory, cmd, ci, pp, wf, i) + ")";
						break;
					default:
						sqlWhere += wf.Field + "=" + fieldpara;
						break;
				}
				if (needPara)
				{
					if (cmd.Parameters.IndexOf(fieldpara) > -1)
					{
						throw new ArgumentException("查询参数 " + wf.Field + " 重复出现");
					}
					DbParameter dp = factory.CreateParameter();
					dp.ParameterName = fieldpara;
					dp.DbType = pp.DbType;
					// A conversion failure is rethrown with a message naming the field and the
					// required type, and the original error kept as the inner exception.
					try
					{
						dp.Value = DalCommon.AutoConvert(wf.Value, pp.PropertyType);
					}
					catch (Exception ex)
					{
						throw new Exception("查询参数" + wf.Field + "的值数据类型必须为 " + pp.PropertyType.Name, ex);
					}
					cmd.Parameters.Add(dp);
				}

				sql.Append(sqlWhere);
			}
		}

		/// <summary>
		/// Converts the value to text, splits it with SplitInValues and binds item j as a parameter
		/// formatted from p{index}_{j}, converted to the property type. For example, value "1, 2,3"
		/// at index 2 binds p2_0, p2_1 and p2_2. A null or empty value yields no parameters and an
		/// empty name list.
		/// </summary>
		private string AddInParas(DbProviderFactory factory, DbCommand cmd, ComandInfo ci, PropertyMap pp, WhereField wf, int index)
		{
			var paras = new StringBuilder();
			List<string> items = SplitInValues(Convert.ToString(wf.Value));
			for (int j = 0; j < items.Count; j++)
			{
				string name = DalCommon.GetFormatPara(ci, "p" + index.ToString() + "_" + j.ToString());
				DbParameter dp = factory.CreateParameter();
				dp.ParameterName = name;
				dp.DbType = pp.DbType;
				try
				{
					dp.Value = DalCommon.AutoConvert(items[j], pp.PropertyType);
				}
				catch (Exception ex)
				{
					throw new Exception("查询参数" + wf.Field + "的值数据类型必须为 " + pp.PropertyType.Name, ex);
				}
				cmd.Parameters.Add(dp);
				paras.Append(j > 0 ? "," : "").Append(name);
			}
			return paras.ToString();
		}

		/// <summary>
		/// Splits on commas outside single quotes. A doubled quote inside quotes becomes one
		/// literal quote, the quote marks themselves are dropped, and whitespace outside quotes is
		/// removed even inside an item. For example, "'O''Neil, Jr', x" yields "O'Neil, Jr" and
		/// "x". A trailing comma adds an empty last item, and an unclosed quote keeps the rest of
		/// the text as one item.
		/// </summary>
		private static List<string> SplitInValues(string value)
		{
			var items = new List<string>();
			if (string.IsNullOrEmpty(value))
			{
				return items;
			}
			var current = new StringBuilder();
			bool quoted = false;
			for (int k = 0; k < value.Length; k++)
			{
				char ch = value[k];
				if (ch == '\'')
				{
					if (quoted && k + 1 < value.Length && value[k + 1] == '\'')
					{
						current.Append('\'');
						k++;
					}
					else
					{
						quoted = !quoted;
					}
				}
				else if (ch == ',' && !quoted)
				{
					items.Add(current.ToString());
					current.Clear();
				}
				else if (quoted || !char.IsWhiteSpace(ch))
				{
					current.Append(ch);
				}
			}
			items.Add(current.ToString());
			return items;
		}

		/// <summary>
		/// LIKE parameters are always typed as DbType.String, whatever the property's own type.
		/// </summary>
		private void AddLikePara(DbProviderFactory factory, DbCommand cmd, string fieldpara, string value)
		{
			DbParameter dp = factory.CreateParameter();
			dp.ParameterName = fieldpara;
			dp.DbType = DbType.String;
			dp.Value = value;
			cmd.Parameters.Add(dp);
		}

		/// <summary>
		/// Prefixes the key-opening SQL when the entity has encrypted columns and opens the derived
		/// table for SQL Server pages past the first. It adds TOP PageSize for pages 0 and 1, then
		/// lists either the requested QueryFields in their given order or every mapped property.
		/// Encrypted columns are read through the decrypt wrapper.
		/// </summary>
		private void GetSelectSql(AdoQueryArg queryArg, EntityMap em, StringBuilder sql, ComandInfo ci)
		{
			if (em.NeedEncrypt)
			{
				sql.Append(ci.OpenKeySql);
			}
			if (queryArg.PageIndex > 1 && mDb.ProviderInfo == ProviderInfo.MsSql)
			{
				sql.Append("SELECT * FROM (");
			}
			sql.Append("SELECT ");
			if ((queryArg.PageSize > 0) && (queryArg.PageIndex < 2))
			{
				sql.Append("TOP ").Append(queryArg.PageSize).Append(" ");
			}
			int c = 0;

			string field = null;

			if (queryArg.QueryFields.Count > 0)
			{
				foreach (var item in queryArg.QueryFields)
				{
					if (!em.PropertyMap.ContainsKey(item))
					{
						throw new ArgumentException("实体对象" + em.TypeFullName + "不包含属性" + item);
					}
					field = DalCommon.GetFormatField(ci, em.PropertyMap[item]);
					sql.Append(c > 0 ? "," : "").Append(field);
					c++;
				}
			}
			else
			{
				foreach (PropertyMap pm in em.PropertyMap.Values)
				{
					field = DalCommon.GetFormatField(ci, pm);
					sql.Append(c > 0 ? "," : "").Append(field);
					c++;
				}
			}
		}

		/// <summary>
		/// Requires a page size whenever a page is requested, a resolvable entity name and a mapped
		/// table name. When PageSize is set and no sort is given, it adds a sort on the primary
		/// key, or on the first property for a non-Normal entity without a key; a Normal entity
		/// without a key throws. The added sort stays in queryArg.SortFields, so it is still there
		/// if the same argument object is queried again.
		/// </summary>
		private EntityMap CheckQueryArg(AdoQueryArg queryArg)
		{
			if (queryArg.PageIndex > 0 && queryArg.PageSize < 1)
			{
				throw new ArgumentException("分页操作时必须指定每页行数");
			}
			if (string.IsNullOrWhiteSpace(queryArg.EntityTypeName))
			{
				throw new ArgumentException("实体对象类型名没有指定");
			}
			EntityMap em = EntityMapCommon.GetEntityMap(queryArg.EntityTypeName);
			if (em == null)
			{
				throw new ArgumentException("实体类型" + queryArg.EntityTypeName + "不存在");
			}
			if (string.IsNullOrWhiteSpace(em.TableName))
			{
				throw new MissingMemberException("实体" + em.TypeFullName + "对应的数据表没有设置");
			}
			if (queryArg.PageSize > 0 && queryArg.SortFields.Count == 0)
			{
				if (string.IsNullOrWhiteSpace(em.PrimaryKey))
				{
					if (em.EntityType == EntityType.Normal)
					{
						throw new MissingMemberException("实体" + em.TypeFullName + "对应的主键没有设置");
					}
					queryArg.SortFields.Add(new SortField { Field = em.PropertyMap.First().Key });
				}
				else
				{
					queryArg.SortFields.Add(new SortField { Field = em.PrimaryKey });
				}
			}
			return em;
		}

		/// <summary>
		/// Only clears the provider reference; any later query on this instance fails.
		/// </summary>
		public void Dispose()
		{
			this.mDb = null;
		}

	}
}
