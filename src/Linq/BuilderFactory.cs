/*
 * Creates the builders that turn expressions into statement parts for a given provider: update
 * assignments, conditions and ORDER BY clauses. Each call returns a new builder instance, so no
 * state is shared between calls.
 */
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 语句生成器工厂
    /// </summary>
    public static  class BuilderFactory
    {
        /// <summary>
        /// 获取修改生成语句构造对象
        /// </summary>
        /// <param name="pinfo"></param>
        /// <returns></returns>
        public static IBuilder GetUpdateBuilder(ProviderInfo pinfo)
        {
            return new UpdateBuilder(pinfo);
        }


        /// <summary>
        /// 根据以前设置的起始编号获取生成语句的构造对象，不再重置参数编号
        /// </summary>
        /// <param name="pinfo"></param>
        /// <param name="startArgNo"></param>
        /// <returns></returns>
        public static IBuilder GetConditionBuilder(ProviderInfo pinfo, int startArgNo, params string[] tablenames)
        {
            // startArgNo and tablenames go to ConditionBuilder unchanged; the numbering continues
            // from the given start instead of restarting.
            return new ConditionBuilder(pinfo, startArgNo, tablenames);
        }


        public static IBuilder GetOrderByBuilder(OrderByDirection direction, ProviderInfo pinfo, string tablename = null)
        {
            // tablename defaults to null and is passed to OrderByBuilder as given.
            return new OrderByBuilder(direction, pinfo, tablename);
        }
    }
}
