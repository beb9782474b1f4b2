/*
 * Tests the LINQ query provider from IDbProvider.GetQuery<T>: filtering, translating string calls,
 * composing queries, ordering, taking and paging, projecting into a named class, and joins. Each
 * query is run with ToList and the returned ids or names are compared with values derived from the
 * seed rows: Ann 1 (30), Bob 2 (40), Cid 3 (25), Dan 4 (over 40) and a nameless row 5 (35), with
 * departments 1 Sales and 2 Dev.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obmetra.FrameWork7.Services.ORM;
using Xunit;

namespace Obmetra.FrameWork7.ORM.Tests
{
    public class LinqTests : DbTest
    {
        [Fact]
        public void WhereTakesValuesConditionsAndNull()
        {
            using (IDbProvider db = Open())
            {
                int n = 34;
                // A captured local inside arithmetic is evaluated before translation: n + 1 = 35,
                // so Age > 35 selects Bob and Dan.
                Assert.Equal(new[] { 2, 4 }, db.GetQuery<Employee>().Where(x => x.Age > n + 1).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 1, 4 }, db.GetQuery<Employee>().Where(x => x.DeptId == 1 && x.Age >= 30).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 3, 4 }, db.GetQuery<Employee>().Where(x => x.Age < 30 || x.Name == "Dan").ToList().Select(x => x.Id));
                // Comparing with null becomes a null test and matches only row 5.
                Assert.Equal(new[] { 5 }, db.GetQuery<Employee>().Where(x => x.Name == null).ToList().Select(x => x.Id));
                // A constant on the left of a comparison is handled, so 30 < Age selects ids 2, 4
                // and 5.
                Assert.Equal(new[] { 2, 4, 5 }, db.GetQuery<Employee>().Where(x => 30 < x.Age).ToList().Select(x => x.Id));
                List<int> ids = new List<int> { 2, 5 };
                // Contains on a captured list becomes a membership test on Id.
                Assert.Equal(new[] { 2, 5 }, db.GetQuery<Employee>().Where(x => ids.Contains(x.Id)).ToList().Select(x => x.Id));
            }
        }

        [Fact]
        public void WhereTurnsStringCallsIntoLike()
        {
            using (IDbProvider db = Open())
            {
                string prefix = "B";
                Assert.Equal(new[] { 2 }, db.GetQuery<Employee>().Where(x => x.Name.StartsWith(prefix)).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 1, 4 }, db.GetQuery<Employee>().Where(x => x.Name.Contains("n")).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 3 }, db.GetQuery<Employee>().Where(x => x.Name.EndsWith("id")).ToList().Select(x => x.Id));
                // ToUpper cannot be translated. The exception is thrown by Where itself, since the
                // lambda never enumerates the query.
                Assert.Throws<NotSupportedException>(() => db.GetQuery<Employee>().Where(x => x.Name.ToUpper() == "ANN"));
            }
        }

        [Fact]
        public void WhereCallsCombineAndEachChainStartsAfresh()
        {
            using (IDbProvider db = Open())
            {
                IQuery<Employee> all = db.GetQuery<Employee>();
                // Chained Where calls are combined with AND, and a constant true is accepted
                // without changing the result (dept 2 with Age > 30 gives 2 and 5).
                Assert.Equal(new[] { 2, 5 }, all.Where(x => x.DeptId == 2).Where(x => x.Age > 30).Where(x => true).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 5, 4 }, all.OrderByDescending(x => x.Id).Take(2).ToList().Select(x => x.Id));
                // This query starts again from the same root after the two chains above, and none
                // of their filters, ordering or Take is carried into it.
                Assert.Equal(new[] { 1, 4 }, all.Where(x => x.DeptId == 1).ToList().Select(x => x.Id));
                Expression<Func<Employee, bool>> overForty = x => x.Age > 40;
                // Builds the Queryable.Where call by hand and passes it to the provider's
                // CreateQuery, showing that the provider accepts expression trees it did not build
                // itself.
                IQueryable query = all.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Where", new[] { typeof(Employee) }, all.Expression, Expression.Quote(overForty)));
                Assert.Equal(new[] { 4 }, ((IQueryable<Employee>)query).ToList().Select(x => x.Id));
            }
        }

        [Fact]
        public void OrderByThenBy()
        {
            using (IDbProvider db = Open())
            {
                // Within dept 1, sorting by age descending puts Dan before Ann. Within dept 2 it
                // gives Bob (40), row 5 (35) and Cid (25).
                Assert.Equal(new[] { 4, 1, 2, 5, 3 }, db.GetQuery<Employee>().OrderBy(x => x.DeptId).ThenByDescending(x => x.Age).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 5, 3, 2, 1, 4 }, db.GetQuery<Employee>().OrderByDescending(x => x.DeptId).ThenBy(x => x.Salary).ToList().Select(x => x.Id));
            }
        }

        [Fact]
        public void TakeAndPage()
        {
            using (IDbProvider db = Open())
            {
                // Sorted by age the order is Cid, Ann, row 5, Bob, Dan. Take(2) keeps the first
                // two, and Page(2, 2) returns the second pair, row 5 and Bob.
                Assert.Equal(new[] { 3, 1 }, db.GetQuery<Employee>().OrderBy(x => x.Age).Take(2).ToList().Select(x => x.Id));
                Assert.Equal(new[] { 5, 2 }, db.GetQuery<Employee>().OrderBy(x => x.Age).Page(2, 2).ToList().Select(x => x.Id));
            }
        }

        [Fact]
        public void SelectIntoANamedClass()
        {
            using (IDbProvider db = Open())
            {
                // A projection that sets only Name still returns one object per row, including the
                // null name of row 5.
                Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan", null }, db.GetQuery<Employee>().Select(x => new EmployeeName { Name = x.Name }).ToList().Select(x => x.Name));
                Assert.Equal(new[] { "Bob", "Dan" }, db.GetQuery<Employee>().Where(x => x.Age >= 40).Select(x => new EmployeeName { Name = x.Name }).ToList().Select(x => x.Name));
            }
        }

        [Fact]
        public void JoinSelectsTheOuterRows()
        {
            using (IDbProvider db = Open())
            {
                var all = from e in db.GetQuery<Employee>()
                          join d in db.GetQuery<Department>() on e.DeptId equals d.Id
                          select e;
                // Every seeded employee has a matching department, so joining on DeptId and
                // selecting e returns all five employees.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, all.ToList().Select(x => x.Id));
                var sales = from e in db.GetQuery<Employee>()
                            join d in db.GetQuery<Department>() on e.DeptId equals d.Id
                            where d.Name == "Sales"
                            select e;
                Assert.Equal(new[] { "Ann", "Dan" }, sales.ToList().Select(x => x.Name));
                var dev = from e in db.GetQuery<EmployeeView>()
                          join d in db.GetQuery<Department>() on e.DeptId equals d.Id
                          where d.Name == "Dev"
                          select new EmployeeName { Name = e.Dept.Name };
                Assert.Equal(new[] { "Dev", "Dev", "Dev" }, dev.ToList().Select(x => x.Name));
            }
        }
    }
}
