/*
 * Carries a Where call to its visitor and holds the results: the condition SQL, named parameter
 * values bound by QueryProvider, a flag for a constant outcome, and the entity type that gives the
 * FROM table after a Select.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Obmetra.FrameWork7.ORM.Linq;

namespace Obmetra.FrameWork7.ORM
{
    class WhereArgs:SqlExpressionArgs
    {
        #region 构造函数

        public WhereArgs(Expression exp, string sql = "")
            : base(exp, sql)
        {
            Arguments = new Dictionary<string, object>();
        }

        #endregion

        #region 属性

        /// <summary>
        /// 记录表达式中涉及的参数
        /// </summary>
        internal Dictionary<string, object> Arguments { get; private set; }

        /// <summary>
        /// 记录当Where中的表达式为null值判断时，记录判断结果
        /// </summary>
        internal bool? NullWhereValue { get; set; }

        /// <summary>
        /// Used by QueryProvider as the FROM table when a Select is present without a Join, so it
        /// must then be a mapped entity type.
        /// </summary>
        internal Type ReturnType { get; set; }

        #endregion
    }
}
