using System;
using System.Linq;
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 排序，实现不同数据库的单独需求
    /// </summary>
    public class OrderByVisitor : LinqVisitor
    {
        private string sql = "";
        private string tableName = "";
        private string fieldName = "";
        private OrderByDirection dir = OrderByDirection.ASC;
        private bool HasParameter;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="exp"></param>
        /// <param name="hasParameter"></param>
        public OrderByVisitor(Expression exp, bool hasParameter)
        {
            HasParameter = hasParameter;
            this.Visit(exp);
        }
        /// <summary>
        /// 查询表达式实现
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public override void Resolve(object sender, ExpressionArgs args)
        {
            FilterArgs fargs = args as FilterArgs;
            if (HasParameter) return;

            if (fargs.Returns == ReturnWhat.itemCount || fargs.Returns == ReturnWhat.another)
            {
                args.Sql = "Select Count(1) From [" + fargs.TableName + "] Where " + args.Sql;
                return;
            }
            
            switch (fargs.Provider)
            {
                case ProviderInfo.SqlServer:
                case ProviderInfo.AccessOleDb:
                case ProviderInfo.Oracle:
                    if (string.IsNullOrEmpty(sql))
                    {
                        var pk = "";
                        var priKeys = from t in fargs.FormatInfo.FieldInfos where t.IsPrimary == true select t.FieldName;
                        if (priKeys != null)
                        {
                            if (priKeys.Count() > 0)
                            {
                                pk = priKeys.ElementAt(0);
                            }
                        }
                        fargs.Sql = string.Format(fargs.Sql, fargs.FormatInfo.GetTableAllFields(pk), pk);
                    }
                    else
                    {
                        fargs.Sql = string.Format(fargs.Sql, tableName + ".[" + fieldName + "]", sql + " " + dir);
                    }
                    break;
                default: break;
            }
        }
        
        /// <summary>
        /// 实现降序
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitUnary(UnaryExpression node)
        {
            this.Visit(node.Operand);

            return node;
        }
        /// <summary>
        /// 实现连接
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            string order = node.Method.Name;
            switch (order)
            {
                case "OrderByDescending":
                case "ThenByDescending":
                    dir = OrderByDirection.DESC;
                    break;
                default:
                    dir = OrderByDirection.ASC;
                    break;
            }

            this.Visit(node.Arguments[node.Arguments.Count - 2]);
            this.Visit(node.Arguments[node.Arguments.Count - 1]);
            
            sql = sql.Replace("[T0]","[U0]");
            tableName = tableName.Replace("[T0]", "[U0]");

            return node;
        }
        /// <summary>
        /// 实现lambda函数
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitLambda<T>(System.Linq.Expressions.Expression<T> node)
        {
            return this.Visit(node.Body);
        }
        /// <summary>
        /// 实现Paging函数
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitMember(MemberExpression node)
        {
            var att = Attribute.GetCustomAttribute(node.Member, typeof(PropertyAttribute)) as PropertyAttribute;

            sql += att.FieldName;
            fieldName = att.FieldName;

            return this.Visit(node.Expression);
        }
        /// <summary>
        /// 实现查询的表达式返回，包括属性，数量
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected override Expression VisitConstant(ConstantExpression node)
        {
            var att = Attribute.GetCustomAttribute(node.Type, typeof(EntityAttribute)) as EntityAttribute;
            if (att != null)
            {
                tableName = "[" + att.TableName + "]";
            }
            return node;
        }
    }
}
