/*
 * Provides query-only methods: Page records a call to itself in the LINQ expression tree for the
 * query provider to handle, while the others are markers that do nothing when run.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 查询条件扩展方法
    /// </summary>
    public static class QueryExtensions
    {
        /// <summary>
        /// 分页：pageSize为每页行数，pageNumber为从1开始的页码，须在排序之后调用
        /// </summary>
        public static IQueryable<T> Page<T>(this IQueryable<T> source, int pageSize, int pageNumber)
        {
            // Inside a generic method GetCurrentMethod returns the open definition, hence
            // MakeGenericMethod(typeof(T)). The new node carries the source expression and both
            // numbers as constants, and CreateQuery hands it to the source's own provider, so no
            // paging happens until that provider runs the tree.
            return source.Provider.CreateQuery<T>(Expression.Call(null,
                ((MethodInfo)MethodBase.GetCurrentMethod()).MakeGenericMethod(typeof(T)),
                source.Expression, Expression.Constant(pageSize), Expression.Constant(pageNumber)));
        }

        /// <summary>
        /// 判断是否在某个字符串数组中
        /// </summary>
        public static bool In(this string obj, string[] array)
        {
            // Returns true without looking at its arguments, so a direct in-memory call filters
            // nothing; the same holds for every method below. WhereVisitor's method switch has no
            // case for In, NotIn, Between, LeftLike, RightLike, Like or NotLike, so it throws
            // NotSupportedException for them.
            return true; 
        }
        /// <summary>
        /// 判断是否在某个值类型数组中
        /// </summary>
        public static bool In<T>(this T obj, T[] array) where T : struct
        {
            return true; 
        }

        /// <summary>
        /// 判断是某个类类型的实例否在某个数组中
        /// </summary>
        public static bool NotIn<T>(this T obj, T[] array)
        {
            return true; 
        }

        /// <summary>
        /// 判断是某个类类型的实例否在某2个数之前
        /// </summary>
        public static bool Between<T>(this T obj, T t1,T t2)
        {
            return true;
        }

        /// <summary>
        /// 左匹配
        /// </summary>
        public static bool LeftLike(this string str, string likeStr)
        {
            return true;
        }

        /// <summary>
        /// 右匹配
        /// </summary>
        public static bool RightLike(this string str, string likeStr)
        {
            return true;
        }

        /// <summary>
        /// 包含
        /// </summary>
        public static bool Like(this string str, string likeStr)
        {
            return true;
        }

        /// <summary>
        /// 不包含
        /// </summary>
        public static bool NotLike(this string str, string likeStr)
        {
            return true; 
        }
    }
}
