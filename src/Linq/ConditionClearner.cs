/*
 * Declares an empty internal class with no fields or methods.
 */
namespace Obmetra.FrameWork7.ORM.Linq
{
    using System.Linq.Expressions;

    internal class ConditionClearner
    {
    }

}
