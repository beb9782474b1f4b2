using System.Linq.Expressions;


namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 接口，condition 框架的类型者
    /// </summary>
    public interface IBuilder
    {
        #region 使用表达式绑定查询
        BuildResult Build(Expression expression);

        #endregion 使用表达式绑定查询
    }

    /// <summary>
    /// 排序方式
    /// </summary>
    public enum OrderByDirection
    {
        /// <summary>
        /// 正序
        /// </summary>
        ASC = 0 ,
        /// <summary>
        /// 倒序
        /// </summary>
        DESC = 1
    }
}
