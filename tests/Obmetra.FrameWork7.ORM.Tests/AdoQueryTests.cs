/*
 * Runs the ad-hoc query API (IAdoQuery) against the seeded Employees, Departments and Customers
 * tables, checking filters, column choice, sorting, paging, argument errors, stored procedures and
 * decryption of encrypted columns. Each test builds an AdoQueryArg or a parameter collection,
 * sends it through a provider from DbTest.Open, and compares the returned DataTable, DataSet or
 * output parameters with values worked out from the seed rows. The expected ids follow from the
 * seed data these assertions imply: Ann(1, age 30, dept 1), Bob(2, 40, dept 2), Cid(3, 25, dept
 * 2), Dan(4, over 40, dept 1) and a nameless row 5 (35, dept 2).
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Obmetra.FrameWork7.Services.ORM;
using Xunit;

namespace Obmetra.FrameWork7.ORM.Tests
{
    public class AdoQueryTests : DbTest
    {
        /// <summary>
        /// Builds a query over Employee, named by its assembly-qualified type name, with the given
        /// filters and an ascending sort on Id, so the ids in each result come in a fixed order
        /// that the assertions can compare.
        /// </summary>
        private static AdoQueryArg Arg(params WhereField[] where)
        {
            AdoQueryArg arg = new AdoQueryArg { EntityTypeName = typeof(Employee).AssemblyQualifiedName };
            arg.WhereFields.AddRange(where);
            arg.SortFields.Add(new SortField { Field = "Id" });
            return arg;
        }

        /// <summary>
        /// Opens a provider for a single query, returns the Id column of every row in result order,
        /// and disposes the provider before the assertion runs.
        /// </summary>
        private static int[] Ids(params WhereField[] where)
        {
            using (IDbProvider db = Open())
            {
                return db.GetAdoQuery().QueryData(Arg(where)).Data.Rows.Cast<DataRow>().Select(r => (int)r["Id"]).ToArray();
            }
        }

        private static WhereField Where(string field, WhereType type, object value)
        {
            return new WhereField { Field = field, WhereType = type, Value = value };
        }

        [Fact]
        public void QueryDataTakesEveryWhereType()
        {
            // With no filters every seeded employee comes back, and the empty filter list is
            // accepted.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids());
            // A WhereField left without a WhereType still matches on equality, and the string "40"
            // is compared with the numeric Age column, so only Bob matches.
            Assert.Equal(new[] { 2 }, Ids(new WhereField { Field = "Age", Value = "40" }));
            Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(Where("Age", WhereType.NotEqual, 35)));
            Assert.Equal(new[] { 3 }, Ids(Where("Age", WhereType.LessThan, 30)));
            Assert.Equal(new[] { 1, 3 }, Ids(Where("Age", WhereType.LessThanOrEqual, 30)));
            Assert.Equal(new[] { 4 }, Ids(Where("Age", WhereType.GreaterThan, 40)));
            Assert.Equal(new[] { 2, 4 }, Ids(Where("Age", WhereType.GreaterThanOrEqual, 40)));
            // The field name is written "name" in lower case and still resolves to the Name
            // column.
            Assert.Equal(new[] { 2 }, Ids(Where("name", WhereType.StartWith, "B")));
            Assert.Equal(new[] { 3 }, Ids(Where("Name", WhereType.EndWith, "id")));
            Assert.Equal(new[] { 1, 4 }, Ids(Where("Name", WhereType.Contains, "n")));
            // In takes a ready-made SQL list in one string, with quoted names separated by commas,
            // so it matches Ann and Cid.
            Assert.Equal(new[] { 1, 3 }, Ids(Where("Name", WhereType.In, "'Ann', 'Cid'")));
            // NotIn "1,3" keeps ids 2, 4 and 5, including the row whose Name is null, because the
            // filter is on Id.
            Assert.Equal(new[] { 2, 4, 5 }, Ids(Where("Id", WhereType.NotIn, "1,3")));
            // Several WhereFields are combined with AND: dept 2 holds ids 2, 3 and 5, and Age < 40
            // drops Bob (40), leaving 3 and 5.
            Assert.Equal(new[] { 3, 5 }, Ids(Where("DeptId", WhereType.Equal, 2), Where("Age", WhereType.LessThan, 40)));
        }

        [Fact]
        public void QueryDataChoosesColumnsSortsAndPages()
        {
            using (IDbProvider db = Open())
            {
                // PageIndex counts from 1. All five employees pass Age > 20. Sorting by DeptId
                // descending and then Age ascending gives Cid(25), row 5(35), Bob(40), Ann(30),
                // Dan, and page 1 of size 2 is Cid and the nameless row.
                AdoQueryArg arg = new AdoQueryArg { EntityTypeName = typeof(Employee).AssemblyQualifiedName, PageSize = 2, PageIndex = 1 };
                arg.WhereFields.Add(Where("Age", WhereType.GreaterThan, 20));
                arg.QueryFields.AddRange(new[] { "Id", "Name" });
                arg.SortFields.Add(new SortField { Field = "DeptId", IsASC = false });
                arg.SortFields.Add(new SortField { Field = "Age" });
                AdoQueryResult first = db.GetAdoQuery().QueryData(arg);
                Assert.Equal(new[] { "Id", "Name" }, first.Data.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // QueryFields limits the returned columns, so the first page's table holds only Id
                // and Name, in that order.
                Assert.Equal(new[] { "Cid", null }, first.Data.Rows.Cast<DataRow>().Select(r => r["Name"] as string));
                // RowCount gives the total number of matching rows (5), not the number of rows on
                // the page (2).
                Assert.Equal(5, first.RowCount);
                arg.PageIndex = 2;
                // Page 2 of the same sort holds Bob and then Ann.
                Assert.Equal(new[] { 2, 1 }, db.GetAdoQuery().QueryData(arg).Data.Rows.Cast<DataRow>().Select(r => (int)r["Id"]));
                arg.PageIndex = 0;
                arg.PageSize = 3;
                // With PageIndex 0 and PageSize 3, the assertion expects a RowCount of 3, not the
                // total of 5.
                Assert.Equal(3, db.GetAdoQuery().QueryData(arg).RowCount);
            }
        }

        [Fact]
        public void QueryDataArgumentErrors()
        {
            using (IDbProvider db = Open())
            {
                IAdoQuery ado = db.GetAdoQuery();
                // A WhereField that names a property Employee does not have is rejected with
                // ArgumentException before any SQL runs.
                Assert.Throws<ArgumentException>(() => ado.QueryData(Arg(Where("Missing", WhereType.Equal, 1))));
                AdoQueryArg noSize = Arg(Where("Age", WhereType.Equal, 1));
                noSize.PageIndex = 1;
                // Arg never sets PageSize, so asking for a page index without a size is rejected.
                Assert.Throws<ArgumentException>(() => ado.QueryData(noSize));
                AdoQueryArg noType = Arg(Where("Age", WhereType.Equal, 1));
                noType.EntityTypeName = "No.Such.Entity";
                // An EntityTypeName that does not resolve to a type is rejected with
                // ArgumentException as well.
                Assert.Throws<ArgumentException>(() => ado.QueryData(noType));
            }
        }

        [Fact]
        public void ExcuteProcReturnsResultSetsAndOutputValues()
        {
            // The procedure returns two result sets, sets an output value and increments an in/out
            // value, so a single call tests all three ways data comes back.
            Execute("CREATE PROCEDURE DeptStaff AS SELECT Id, Name FROM Employees WHERE DeptId = @dept ORDER BY Id;"
                + " SET @total = (SELECT COUNT(1) FROM Employees WHERE DeptId = @dept); SET @runs = @runs + 1; SELECT Name FROM Departments WHERE Id = @dept");
            DbParameterCollection parameters = new DbParameterCollection
            {
                new DbParameter { Name = "@dept", Value = 2, DbType = DbType.Int32 },
                new DbParameter { Name = "@total", Direction = ParameterDirection.Output, DbType = DbType.Int32 },
                new DbParameter { Name = "@runs", Direction = ParameterDirection.InputOutput, Value = 4, DbType = DbType.Int32 }
            };
            using (IDbProvider db = Open())
            {
                // ExcuteProc returns object, and for a procedure with result sets it is cast to
                // DataSet, with one table per SELECT in order.
                DataSet data = (DataSet)db.GetAdoQuery().ExcuteProc("DeptStaff", parameters);
                Assert.Equal(2, data.Tables.Count);
                // Dept 2 contains ids 2, 3 and 5, and the second table contains that department's
                // name.
                Assert.Equal(new[] { 2, 3, 5 }, data.Tables[0].Rows.Cast<DataRow>().Select(r => (int)r["Id"]));
                Assert.Equal("Dev", data.Tables[1].Rows[0]["Name"]);
                // Output values are written back into the same DbParameter objects that were
                // passed in: @total is 3 (the row count for dept 2), and @runs goes from its input
                // of 4 to 5.
                Assert.Equal(3, parameters["@total"].Value);
                Assert.Equal(5, parameters["@runs"].Value);
            }
        }

        [Fact]
        public void EncryptedColumnsStoreCiphertextAndReadPlainText()
        {
            using (IDbProvider db = Open())
            {
                IDal<Customer> dal = db.GetDal<Customer>();
                Customer ann = new Customer { Name = "Ann", Phone = "555-0100" };
                // Passing true writes the database-generated key back to ann.Id. The raw SELECT
                // that follows depends on Customers being empty after the schema is reseeded, so
                // ann gets Id 1.
                dal.Add(ann, true);
                dal.Add(new Customer { Name = "Bob", Phone = "555-0199" });
                // Reads the stored column directly, bypassing the DAL, so what is checked is the
                // bytes that are actually stored, not the decrypted value.
                byte[] stored = (byte[])Execute("SELECT Phone FROM Customers WHERE Id = 1");
                // The stored bytes differ from the UTF-16 encoding of the plain text, and decoding
                // them as UTF-16 does not expose the digits, so the column does not hold the phone
                // number as readable text.
                Assert.NotEqual(Encoding.Unicode.GetBytes("555-0100"), stored);
                Assert.DoesNotContain("555", Encoding.Unicode.GetString(stored));
                // Every read path decrypts the column: a whole-entity Get, a single-column Get,
                // GetList after an Update that encrypts again, and QueryData further down.
                Assert.Equal("555-0100", dal.Get(x => x.Id == ann.Id).Phone);
                Assert.Equal("555-0100", dal.Get(x => x.Phone, x => x.Id == ann.Id));
                ann.Phone = "555-0101";
                dal.Update(ann);
                Assert.Equal(new[] { "555-0101", "555-0199" }, dal.GetList(x => x.Id > 0).Select(x => x.Phone));
                AdoQueryArg arg = new AdoQueryArg { EntityTypeName = typeof(Customer).AssemblyQualifiedName };
                arg.WhereFields.Add(Where("Name", WhereType.Equal, "Bob"));
                Assert.Equal("555-0199", db.GetAdoQuery().QueryData(arg).Data.Rows[0]["Phone"]);
            }
        }
    }
}
