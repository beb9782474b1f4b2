/*
 * Holds what DalQueryCommon gathers for one query: update values by name, the Where, Join, Select
 * and OrderBy text, and DbParameter objects. Only the update map and the parameter list are
 * created here. The SQL strings start as null, and the collector's empty checks handle that.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 查询结果生成类
    /// </summary>
    class QueryResult
    {
        private IDictionary<string, object> _UpdateArguments;

        public QueryResult()
        {
            // The collector passes its Count to the condition builder for each new Where call.
            Parameters = new ArrayList();
            _UpdateArguments = new Dictionary<string, object>();
        }

        public IDictionary<string, object> UpdateArguments
        {
            get { return _UpdateArguments; }
        }

        /// <summary>
        /// 存储Where段的SQL，允许SQL持续生成
        /// </summary>
        public string WhereSql { get; set; }

        /// <summary>
        /// 存储Join段的SQL
        /// </summary>
        public string JoinSql { get; set; }

        /// <summary>
        /// 存储Select 段的SQL
        /// </summary>
        public string SelectSql { get; set; }

        /// <summary>
        /// 存储OrderBy 段的SQL
        /// </summary>
        public string OrderBySql { get; set; }

        /// <summary>
        /// 存储参数
        /// </summary>
        public ArrayList Parameters { get; set; }
    }
}
