/*
 * Stand-in for the maker's framework assembly Obmetra.FrameWork7.Services, which is not served:
 * the mapping attributes, enumerations and argument types that the ORM library reads.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Obmetra.FrameWork7.Services.ORM
{
    /// <summary>
    /// 数据库提供程序
    /// </summary>
    public enum ProviderInfo
    {
        SqlServer = 0,
        MsSql = SqlServer
    }

    /// <summary>
    /// 实体类型
    /// </summary>
    public enum EntityType
    {
        Table = 0,
        Normal = 1
    }

    /// <summary>
    /// 字段类型
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// 普通字段
        /// </summary>
        Normal = 0,
        NoMappingDb = 1,
        Encrypt = 2,
        /// <summary>
        /// 数据库自动编号的字段，与 Id 相同
        /// </summary>
        Identity = 3,
        Id = Identity,
        Version = 4,
        Enum = 5,
        Null = 6
    }

    /// <summary>
    /// 实体类的映射特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class EntityAttribute : Attribute
    {
        public string TableName { get; set; }

        public EntityType Type { get; set; }
    }

    /// <summary>
    /// 属性的映射特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class PropertyAttribute : Attribute
    {
        public string FieldName { get; set; }

        public FieldType FieldType { get; set; }

        public bool IsPk { get; set; }

        public bool AutoConvert { get; set; }
    }

    /// <summary>
    /// 数据库连接信息
    /// </summary>
    public class ConnInfo
    {
        public string ConnectionString { get; set; }

        public ProviderInfo Provider { get; set; }

        public int CommandTimeout { get; set; }
    }

    /// <summary>
    /// 查询条件类型
    /// </summary>
    public enum WhereType
    {
        Equal = 0,
        NotEqual,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual,
        StartWith,
        EndWith,
        Contains,
        In,
        NotIn
    }

    /// <summary>
    /// 查询条件
    /// </summary>
    public class WhereField
    {
        public string Field { get; set; }

        public WhereType WhereType { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// 排序字段
    /// </summary>
    public class SortField
    {
        public string Field { get; set; }

        public bool IsASC { get; set; } = true;
    }

    /// <summary>
    /// ADO 查询参数
    /// </summary>
    public class AdoQueryArg
    {
        public string EntityTypeName { get; set; }

        public List<WhereField> WhereFields { get; } = new List<WhereField>();

        public List<string> QueryFields { get; } = new List<string>();

        public List<SortField> SortFields { get; } = new List<SortField>();

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public bool NoLock { get; set; }
    }

    /// <summary>
    /// ADO 查询结果
    /// </summary>
    public class AdoQueryResult
    {
        public DataTable Data { get; set; }

        public int RowCount { get; set; }
    }

    /// <summary>
    /// 存储过程参数
    /// </summary>
    public class DbParameter
    {
        public string Name { get; set; }

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public int? Length { get; set; }

        public DbType? DbType { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// 存储过程参数集合
    /// </summary>
    public class DbParameterCollection : List<DbParameter>
    {
        /// <summary>
        /// 按名称取参数，没有时返回 null
        /// </summary>
        public DbParameter this[string name]
        {
            get { return Find(p => p.Name == name); }
        }
    }
}
