/*
 * Keeps, per LINQ query context, the entity types seen so far together with their EntityAttribute,
 * so table information for a type is read from its attributes once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Obmetra.FrameWork7.Services.Context;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// Linq查询上下文
    /// </summary>
    public class LinqContext : Context
    {
        #region Contructors
        /// <summary>
        /// 构造函数，初始化Linq上下文实例
        /// </summary>
        /// <param name="host">ORM宿主</param>
        public LinqContext(object host)
            : base(host)
        {
        }
        #endregion

        #region 公共属性
        private readonly IDictionary<Type, EntityAttribute> _tableTypes = new Dictionary<Type, EntityAttribute>();

        /// <summary>
        /// 获取所有的数据库表和对应的类型
        /// </summary>
        public IDictionary<Type, EntityAttribute> TableTypes { get { return _tableTypes; } }
        #endregion

        #region 公共方法
        /// <summary>
        /// 获取指定类型对应的数据库表信息，并存储起来
        /// </summary>
        /// <param name="type">指定类型</param>
        public void SetTableType(Type type)
        {
            // Types without an EntityAttribute are ignored, a type already recorded is left
            // unchanged, and when several EntityAttributes are returned only the first is kept.
            var att = type.GetCustomAttributes(typeof(EntityAttribute), true);
            if (att.Count() > 0)
            {
                if (_tableTypes.ContainsKey(type))
                    return;
                _tableTypes.Add(type, att[0] as EntityAttribute);
            }
        } 
        #endregion
    }
}
