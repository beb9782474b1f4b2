using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Collections.Generic;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 查询解析过滤器，实体框架用这个处理所有的LINQ查询
    /// </summary>
    public class FilterArgs : ExpressionArgs
    {
        /// <summary>
        /// 数据库连接
        /// </summary>
        public DalContext DB { get; set; }
        /// <summary>
        /// 返回值种类，根据需要返回，数量，第一个，或者，列表
        /// </summary>
        public ReturnWhat Returns { get; set; }
    }

    /// <summary>
    /// 返回什么
    /// </summary>
    public enum ReturnWhat
    {
        /// <summary>
        /// 数量
        /// </summary>
        itemCount = 0 ,
        /// <summary>
        /// 另一个计算出来的数字，例如最大值
        /// </summary>
        another = 1 ,
        /// <summary>
        /// 列表
        /// </summary>
        collection = 2 ,
        /// <summary>
        /// 第一个
        /// </summary>
        first = 3
    }

    /// <summary>
    /// 关联表，过滤器参数集合
    /// </summary>
    public class JoinArgs : ExpressionArgs
    {
        /// <summary>
        /// 数据库连接
        /// </summary>
        public DalContext DB { get; set; }
        /// <summary>
        /// sql语句
        /// </summary>
        public string Sql { get; set; }
        /// <summary>
        /// 关联表结构
        /// </summary>
        internal IDictionary<string, TableInfo> TableList { get; set; }
    }

    /// <summary>
    /// 通用的解析过滤器，主要解析SQL动作的格式化参数化查询
    /// </summary>
    public class ExpressionArgs
    {
        /// <summary>
        /// 字段格式化
        /// </summary>
        public ComandInfo FormatInfo { get; set; }
        /// <summary>
        /// ORM类型，例如SqlServer 或 Oracle等
        /// </summary>
        public ProviderInfo Provider { get; set; }
        /// <summary>
        /// 表达式
        /// </summary>
        public Expression Exp { get; set; }
        /// <summary>
        /// 表名称
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// 参数集合
        /// </summary>
        public IDictionary<string, object> Paras { get; set; }
        /// <summary>
        /// 指定类型
        /// </summary>
        public Type ReturnType { get; set; }
        /// <summary>
        /// SQL语句
        /// </summary>
        public string Sql { get; set; }
    }
   
    /// <summary>
    /// 查询解析过滤器，实体框架用这个处理所有的LINQ查询
    /// </summary>
    public class UpdateArgs : ExpressionArgs
    {
        /// <summary>
        /// 表格更新字段，解析出实体类所有的更新字段
        /// </summary>
        public IList<EntityUpdate> List { get; set; }
    }
}
