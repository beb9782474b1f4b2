/*
 * Tests the two query-object builders, IDalQuery from GetDalQuery and ILambdaQuery from
 * GetLambdaQuery, together with joins, SQL generation and DalAgent. Filters and sort orders are
 * built on the query object and then passed to the DAL's GetList and Count. In GetList the third
 * number is the page size and the optional fourth is a 1-based page index, and paging is refused
 * without a sort order. Expected results come from the seed rows: Ann 1 (30), Bob 2 (40), Cid 3
 * (25), Dan 4, a nameless row 5 (35), and departments 1 Sales and 2 Dev.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obmetra.FrameWork7.Services.ORM;
using Xunit;

namespace Obmetra.FrameWork7.ORM.Tests
{
    public class QueryObjectTests : DbTest
    {
        [Fact]
        public void DalQueryOrdersPagesAndCounts()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                IDalQuery<Employee> query = dal.GetDalQuery().Where(x => x.Age > 20).OrderByAsc(x => x.Age);
                // With size 2 and no index, GetList returns the first two rows by age, Cid and
                // Ann. Adding index 2 returns the next pair, row 5 and Bob.
                Assert.Equal(new[] { 3, 1 }, dal.GetList(query, false, 2).Select(x => x.Id));
                Assert.Equal(new[] { 5, 2 }, dal.GetList(query, false, 2, 2).Select(x => x.Id));
                IDalQuery<Employee> desc = dal.GetDalQuery().Where(x => x.DeptId == 2).OrderByDesc(x => x.Age);
                Assert.Equal(new[] { "Bob", null, "Cid" }, dal.GetList(desc).Select(x => x.Name));
                // Count uses the query's filter and ignores its ordering, giving 3 for dept 2.
                Assert.Equal(3, dal.Count(desc));
                Assert.Equal(new[] { 5, 4 }, dal.GetList(dal.GetDalQuery().OrderByDesc(x => x.Id), false, 2).Select(x => x.Id));
                // A query with no conditions counts every row.
                Assert.Equal(5, dal.Count(dal.GetDalQuery()));
            }
        }

        [Fact]
        public void DalQueryPagingArgumentErrors()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Asking for a page size on a query with no OrderBy throws ArgumentException.
                Assert.Throws<ArgumentException>(() => dal.GetList(dal.GetDalQuery().Where(x => x.Age > 20), false, 2));
                // A page size of 0 with page index 2 is also rejected.
                Assert.Throws<ArgumentException>(() => dal.GetList(dal.GetDalQuery().Where(x => x.Age > 20).OrderByAsc(x => x.Id), false, 0, 2));
            }
        }

        [Fact]
        public void LambdaQueryWhereOrderPagesAndCounts()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Only Dan is excluded by the Salary < 2500 condition here, since four rows
                // remain, and they are returned in age order: 3, 1, 5, 2.
                ILambdaQuery<Employee> query = dal.GetLambdaQuery().Where(x => x.Age > 20 && x.Salary < 2500m).OrderByAsc(x => x.Age);
                Assert.Equal(new[] { 3, 1, 5, 2 }, dal.GetList(query).Select(x => x.Id));
                Assert.Equal(new[] { 3, 1 }, dal.GetList(query, false, 2).Select(x => x.Id));
                Assert.Equal(new[] { 5, 2 }, dal.GetList(query, false, 2, 2).Select(x => x.Id));
                Assert.Equal(4, dal.Count(query));
                Assert.Equal(5, dal.Count(dal.GetLambdaQuery()));
                Assert.Throws<ArgumentException>(() => dal.GetList(dal.GetLambdaQuery().Where(x => x.Age > 20), false, 2));
            }
        }

        [Fact]
        public void InnerJoinSelectsAndFiltersTheJoinedTable()
        {
            using (IDbProvider db = Open())
            {
                IDal<EmployeeView> dal = db.GetDal<EmployeeView>();
                ILambdaQuery<EmployeeView> query = dal.GetLambdaQuery();
                // "Dept" is the alias for the joined Department table. The Select, Where and
                // OrderBy calls that refer to that table must use the same alias.
                query.InnerJoin<Department>(false, "Dept").On((e, d) => e.DeptId == d.Id);
                // The first Select takes EmployeeView's own columns. The second fills the unmapped
                // DeptName from the joined table's Name.
                query.Select(x => new EmployeeView { Id = x.Id, Name = x.Name, DeptId = x.DeptId })
                    .Select<Department>(d => new EmployeeView { DeptName = d.Name }, "Dept")
                    .Where<Department>(d => d.Name == "Dev", "Dept")
                    .OrderByDesc(x => x.Id);
                IList<EmployeeView> rows = dal.GetList(query);
                Assert.Equal(new[] { 5, 3, 2 }, rows.Select(x => x.Id));
                Assert.All(rows, x => Assert.Equal("Dev", x.DeptName));
                // Count uses the join and the filter on the joined table, so it matches the three
                // Dev rows.
                Assert.Equal(3, dal.Count(query));
            }
        }

        [Fact]
        public void LeftJoinJoinsFurtherOnConditionsWithAnd()
        {
            using (IDbProvider db = Open())
            {
                IDal<EmployeeView> dal = db.GetDal<EmployeeView>();
                ILambdaQuery<EmployeeView> query = dal.GetLambdaQuery();
                // The first On names the main table by its type name, "EmployeeView", because no
                // alias is given. A second On is added to the join condition with AND.
                query.LeftJoin<Department>().On<EmployeeView>((d, e) => d.Id == e.DeptId, "EmployeeView").On((e, d) => e.Id > d.Id && d.Name == "Dev");
                query.Select(x => new EmployeeView { Id = x.Id, Name = x.Name, DeptId = x.DeptId })
                    .Select<Department>(d => new EmployeeView { DeptName = d.Name })
                    .Where(x => x.Id < 5)
                    .OrderByAsc<Department>(d => d.Name)
                    .OrderByAsc(x => x.Id);
                // For ids below 5 the join only matches Cid: his department is 2 (Dev) and 3 > 2.
                // Ann and Dan are in Sales, and Bob fails 2 > 2, so their DeptName is null. With
                // nulls sorted first, ordering by DeptName and then Id gives 1, 2, 4, 3.
                IList<EmployeeView> rows = dal.GetList(query, false, 4);
                Assert.Equal(new[] { 1, 2, 4, 3 }, rows.Select(x => x.Id));
                Assert.Equal(new[] { null, null, null, "Dev" }, rows.Select(x => x.DeptName));
            }
        }

        [Fact]
        public void RightJoinKeepsTheJoinedRows()
        {
            using (IDbProvider db = Open())
            {
                // Adds department 3, "Ops", which has no employees, so the right join produces a
                // row with no employee.
                db.GetDal<Department>().Add(new Department { Name = "Ops" });
                IDal<EmployeeView> dal = db.GetDal<EmployeeView>();
                ILambdaQuery<EmployeeView> query = dal.GetLambdaQuery();
                query.RightJoin<Department>(false, "Dept").On((e, d) => e.DeptId == d.Id);
                query.Select(x => new EmployeeView { Id = x.Id, Name = x.Name, DeptId = x.DeptId })
                    .Select<Department>(d => new EmployeeView { DeptName = d.Name }, "Dept")
                    .Where<Department>(d => d.Id > 1, "Dept")
                    .OrderByDesc<Department>(d => d.Id, "Dept")
                    .OrderByAsc(x => x.Id);
                // Dept ids above 1, sorted in descending order, put Ops first and then the Dev
                // rows 2, 3 and 5. Page 1 of size 2 holds the Ops row and employee 2.
                IList<EmployeeView> rows = dal.GetList(query, false, 2, 1);
                Assert.Equal(new[] { "Ops", "Dev" }, rows.Select(x => x.DeptName));
                // The Ops row has no employee columns, and the assertion expects its Id to be read
                // as 0.
                Assert.Equal(new[] { 0, 2 }, rows.Select(x => x.Id));
                // Count includes that row with no employee: Ops plus three Dev employees is 4.
                Assert.Equal(4, dal.Count(query));
            }
        }

        [Fact]
        public void LambdaQueryToStringGivesItsFourForms()
        {
            using (IDbProvider db = Open())
            {
                ILambdaQuery<Department> query = db.GetDal<Department>().GetLambdaQuery().Where(x => x.Id > 1).OrderByAsc(x => x.Name);
                // {0} is where the table hint goes, and ",ROW" is where the row-number column
                // goes. Each expected string below removes or replaces these before comparing.
                string select = "SELECT [Id],[Name],ROW FROM Departments{0} AS Department\r WHERE (Department.[Id] > @p0)";
                Assert.Equal(string.Format(select, "").Replace(",ROW", "") + " ORDER BY Department.[Name] ASC", query.ToString());
                // The assertions expect successive ToString calls on the same query to give, in
                // order: the plain SELECT, the same SELECT with WITH(NOLOCK), a TOP 300 SELECT, a
                // ROW_NUMBER page, and then an empty string.
                Assert.Equal(string.Format(select, " WITH(NOLOCK)").Replace(",ROW", "") + " ORDER BY Department.[Name] ASC", query.ToString());
                Assert.Equal(string.Format(select, "").Replace("SELECT ", "SELECT TOP 300 ").Replace(",ROW", "") + " ORDER BY Department.[Name] ASC", query.ToString());
                // A page of size 300 at index 2 covers rows 300 + 1 = 301 through 2 × 300 = 600.
                Assert.Equal("SELECT * FROM (" + string.Format(select, "").Replace("ROW", "ROW_NUMBER() OVER (ORDER BY Department.[Name] ASC) AS RowNo")
                    + ") as temp where RowNo BETWEEN 301 AND 600 ORDER BY RowNo", query.ToString());
                Assert.Equal(string.Empty, query.ToString());
            }
        }

        [Fact]
        public void DalAgentQueriesRunOnItsOwnProvider()
        {
            DalAgent<Employee> agent = new DalAgent<Employee>();
            agent.Init("Db1");
            // Queries come from the agent itself and run on the provider it opens for "Db1", so
            // this test opens no provider of its own.
            IDalQuery<Employee> query = agent.GetDalQuery().Where(x => x.DeptId == 1).OrderByDesc(x => x.Id);
            Assert.Equal(new[] { 4, 1 }, agent.GetList(query).Select(x => x.Id));
            Assert.Equal(2, agent.Count(query));
            ILambdaQuery<Employee> lambda = agent.GetLambdaQuery().Where(x => x.Age >= 40);
            Assert.Equal(2, agent.Count(lambda));
            // The lambda query has no OrderBy and is not paged, and its rows come back in Id
            // order, Bob and then Dan.
            Assert.Equal(new[] { 2, 4 }, agent.GetList(lambda).Select(x => x.Id));
        }
    }
}
