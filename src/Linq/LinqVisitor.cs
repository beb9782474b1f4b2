/*
 * Base for the query visitors. Each one walks the call expression in the args given to Resolve and
 * writes its results back into those args, with sender being the calling provider.
 */
using System;
using System.Linq.Expressions;

namespace Obmetra.FrameWork7.ORM.Linq
{
    public abstract class LinqVisitor : ExpressionVisitor
    {
        # region 构造函数

		protected LinqVisitor()
		{
		}

		#endregion

        #region 重载

        /// <summary>
        /// 解析前的初始化实现
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public abstract void Resolve(Object sender, ExpressionArgs args);

        #endregion
    }
}
