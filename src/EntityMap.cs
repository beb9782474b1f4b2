/*
 * Holds the mapping of one entity class to its database table: the table name, the key, identity
 * and version column names, the encryption and conversion flags, and a map from field name to
 * PropertyMap. QueryProvider gets these objects from EntityMapCommon.GetEntityMap. It uses
 * TableName and the PropertyMap values to write qualified column lists and FROM clauses, and to
 * copy row values onto entity properties.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 这是一个映射的核心类型，在程序第一次运行的时候动态解析实体对象中的映射信息
    /// 并将信息保存到EntityMap对象中，同时将对象缓存到EntityMapCommon中
    /// </summary>
    class EntityMap
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="typeName">实体类的类型名称</param>
        public EntityMap(string typeName)
        {
            // The map starts empty and callers fill it after construction. The private setter
            // keeps this same dictionary instance for the object's whole life.
            PropertyMap = new Dictionary<string, PropertyMap>(StringComparer.OrdinalIgnoreCase);
            // The type name is fixed here. Only the table, column names and flags can be changed
            // later.
            TypeFullName = typeName;
        }

        /// <summary>
        /// 字段名与属性的映射集合，字段名是不区分大小写的字符串
        /// </summary>
        public IDictionary<string, PropertyMap> PropertyMap { get; private set; }

        /// <summary>
        /// 对应的数据库表名
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// 实体类的类型名称
        /// </summary>
        public string TypeFullName { get; private set; }

        /// <summary>
        /// 记录对应数据库表中的主键名称
        /// </summary>
        public string PrimaryKey { get; set; }

        /// <summary>
        /// 记录对应数据库表中自动编号的字段名称
        /// </summary>
        public string AutoIdField { get; set; }

        /// <summary>
        /// 记录对应数据库表中的记录的版本号字段名称
        /// </summary>
        public string VersionField { get; set; }

        /// <summary>
        /// 是否需要加密
        /// </summary>
        public bool NeedEncrypt { get; set; }

        /// <summary>
        /// 实体类型
        /// </summary>
        public EntityType EntityType { get; set; }

        /// <summary>
        /// 是否自动类型转换
        /// </summary>
        public bool AutoConvert { get; set; }
    }
}
