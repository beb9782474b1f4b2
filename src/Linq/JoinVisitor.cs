/*
 * Turns a join method-call expression into a SQL JOIN clause stored on JoinArgs. Resolve walks
 * each key selector twice with the same visitor. The table name comes from the EntityAttribute of
 * the member's type, and the field name from the member's PropertyAttribute. Each entity-typed
 * lambda parameter reached on the way is registered with its table in the table list. The result
 * selector decides the return type through DefaultSelectVisitor.
 */
using System;
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;

namespace Obmetra.FrameWork7.ORM.Linq
{
    /// <summary>
    /// 连接查询解析器扩展类
    /// </summary>
    public class JoinVisitor : LinqVisitor
    {
        /// <summary>
        /// Scratch results of the current walk; each is reset before its walk and overwritten as
        /// attributed members are visited.
        /// </summary>
        private String tableName = "";
        private String fieldName = "";

        private JoinArgs _Args;
        /// <summary>
        /// 实现表达式树元素解析
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public override void Resolve(object sender, ExpressionArgs args)
        {
            _Args = args as JoinArgs;
            var exp = args.Exp as MethodCallExpression;
            // Argument 2 is read as the left key selector and argument 3 as the right; argument 4
            // is the result selector.
            String left = GetLeftTable(exp.Arguments[2]);
            String right = GetRightTable(exp.Arguments[3]);
            String leftF = GetLeftField(exp.Arguments[2]);
            String rightF = GetRightField(exp.Arguments[3]);
            // When the source argument is a constant, the clause starts with the left table name;
            // otherwise it is appended to the existing Sql. Tables Orders and Users with fields
            // UserId and Id give Orders JOIN Users ON Orders.[UserId] = Users.[Id].
            if (exp.Arguments[0].NodeType == ExpressionType.Constant)
            {
                _Args.Sql = left + " JOIN " + right + " ON "
                    + left + ".[" + leftF + "] = " + right + ".[" + rightF + "] ";
            }
            else
            {
                _Args.Sql += " JOIN " + right + " ON "
                    + left + ".[" + leftF + "] = " + right + ".[" + rightF + "] ";
            }
            _Args.ReturnType = new DefaultSelectVisitor().GetSelect(exp.Arguments[4]);

        }
        /// <summary>
        /// 左表
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected String GetLeftTable(Expression node)
        {
            return GetTableName(node);
        }

        private String GetTableName(Expression node)
        {
            // Each walk sets both tableName and fieldName; this method only resets and returns one
            // of them.
            tableName = "";
            this.Visit(node);
            return tableName;
        }
        /// <summary>
        ///  右表
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected String GetRightTable(Expression node)
        {
            return GetTableName(node);
        }
        /// <summary>
        /// 左表关联名称
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected String GetLeftField(Expression node)
        {
            return GetFieldName(node);
        }
        /// <summary>
        /// 右表关联名称
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected String GetRightField(Expression node)
        {
            return GetFieldName(node);
        }
        private String GetFieldName(Expression node)
        {
            fieldName = "";
            this.Visit(node);
            return fieldName;
        }

        #region 底层方法实现
        protected override Expression VisitUnary(UnaryExpression node)
        {
            this.Visit(node.Operand);

            return node;
        }

        protected override Expression VisitLambda<T>(System.Linq.Expressions.Expression<T> node)
        {
            return this.Visit(node.Body);
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            // A value keeps its previous content when the attribute is missing. Because the owner
            // is visited afterwards, for x.A.B the inner member's attributes overwrite those of
            // the outer one.
            var atts = node.Member.GetCustomAttributes(true);
            //表名
            SetTableName(node.Member.ReflectedType.GetCustomAttributes(true));
            //字段名
            SetFieldName(atts);
            return this.Visit(node.Expression);
        }
        private void SetTableName(Object[] atts)
        {
            foreach (var att in atts)
            {
                if (att is EntityAttribute)
                {
                    var eAtt = att as EntityAttribute;
                    tableName = eAtt.TableName;
                    break;
                }
            }
        }
        private void SetFieldName(Object[] atts)
        {
            foreach (var att in atts)
            {
                if (att is PropertyAttribute)
                {
                    var pAtt = att as PropertyAttribute;
                    fieldName = pAtt.FieldName;
                    break;
                }
            }
        }
        protected override Expression VisitParameter(ParameterExpression node)
        {
            var atts = node.Type.GetCustomAttributes(true);
            foreach (var att in atts)
            {
                if (att is EntityAttribute)
                {
                    var eAtt = att as EntityAttribute;
                    // Each selector is walked twice, so the same parameter arrives several times;
                    // the first entry under its name is kept and later ones are skipped, which
                    // avoids a duplicate-key exception.
                    if (!_Args.TableList.ContainsKey(node.Name))
                    {
                        TableInfo info = new TableInfo();
                        info.TableName = eAtt.TableName;
                        info.Type = node.Type;
                        _Args.TableList.Add(node.Name,info);
                    }
                }
            }
            return node;
        }
        #endregion 底层方法实现
    }

    /// <summary>
    /// Table name and CLR type recorded for one lambda parameter.
    /// </summary>
    class TableInfo
    {
        internal String TableName {get; set;}
        internal Type Type {get; set;}
    }

}
