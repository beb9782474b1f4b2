/*
 * Holds the mapping of one entity property to its column: the field name, the field type from
 * the property attribute, the DbType and property type used for parameters and conversion, and
 * the getter and setter delegates that EntityMapCommon emits.
 */
using System;
using System.Data;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 实体属性与数据库字段的映射信息
    /// </summary>
    class PropertyMap
    {
        /// <summary>
        /// 对应的数据库字段名
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// 字段类型
        /// </summary>
        public FieldType FieldType { get; set; }

        /// <summary>
        /// 参数的数据库类型
        /// </summary>
        public DbType DbType { get; set; }

        /// <summary>
        /// 属性的类型，枚举按int处理
        /// </summary>
        public Type PropertyType { get; set; }

        /// <summary>
        /// 是否自动类型转换
        /// </summary>
        public bool AutoConvert { get; set; }

        /// <summary>
        /// 取值委托
        /// </summary>
        public Func<object, object> Get { get; set; }

        /// <summary>
        /// 赋值委托
        /// </summary>
        public Action<object, object> Set { get; set; }
    }
}
