/*
 * Drives the typed data-access layer (IDal<T> and DalAgent<T>) through insert, read, update,
 * delete, transactions and its helper condition methods. Each test opens a provider from DbTest
 * against freshly seeded data, so expected ids and counts come from the seed rows: five employees
 * (Ann 1, Bob 2, Cid 3, Dan 4, a nameless row 5) and two departments (1 Sales, 2 Dev). Updates
 * check the Version column for concurrency, and several tests depend on that counter going up by
 * one for each successful update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obmetra.FrameWork7.Services.ORM;
using Xunit;

namespace Obmetra.FrameWork7.ORM.Tests
{
    public class DalTests : DbTest
    {
        /// <summary>
        /// Gives each new employee the same valid field values, so a test only has to vary the one
        /// field it is checking.
        /// </summary>
        private static Employee NewEmployee(string name)
        {
            return new Employee { Name = name, Age = 20, DeptId = 1, Salary = 10m, Status = Status.Active, Version = 1 };
        }

        [Fact]
        public void AddWithGetIdTakesTheDatabaseId()
        {
            using (IDbProvider db = Open())
            {
                Employee fay = NewEmployee("Fay");
                db.GetDal<Employee>().Add(fay, true);
                // The five seeded employees take ids 1 to 5, so the first insert receives 6, and
                // Add(entity, true) writes that id back to the object.
                Assert.Equal(6, fay.Id);
                Assert.Equal("Fay", db.GetDal<Employee>().Get(x => x.Id == 6).Name);
            }
        }

        [Fact]
        public void AddExInsertsAnyEntity()
        {
            using (IDbProvider db = Open())
            {
                Department ops = new Department { Name = "Ops" };
                // AddEx inserts an entity of another mapped type through an Employee DAL. It
                // becomes department 3, after the two seeded departments.
                db.GetDal<Employee>().AddEx(ops, true);
                Assert.Equal(3, ops.Id);
                Assert.Equal("Ops", db.GetDal<Department>().Get(x => x.Id == 3).Name);
            }
        }

        [Fact]
        public void AddListRunsInOneTransaction()
        {
            using (IDbProvider db = Open())
            {
                IDal<Department> dal = db.GetDal<Department>();
                List<Department> list = new List<Department> { new Department { Name = "Ops" }, new Department { Name = "Hr" } };
                // Each item in the list receives its generated id, in list order.
                dal.Add(list, true);
                Assert.Equal(new[] { 3, 4 }, list.Select(x => x.Id));
                // An empty list is accepted without an error.
                dal.Add(new List<Department>(), true);
                // The second Department has no Name, so the batch fails. Because the batch runs in
                // one transaction, the "Law" row inserted before it is rolled back, and the next
                // count is 0.
                Assert.ThrowsAny<Exception>(() => dal.Add(new List<Department> { new Department { Name = "Law" }, new Department() }));
                Assert.Equal(0, dal.Count(x => x.Name == "Law"));
            }
        }

        [Fact]
        public void GetReadsOneRowOrNull()
        {
            using (IDbProvider db = Open())
            {
                Employee ann = db.GetDal<Employee>().Get(x => x.Name == "Ann");
                Assert.Equal(1, ann.Id);
                Assert.Equal(1000.50m, ann.Salary);
                // Get returns null, not an exception, when no row matches.
                Assert.Null(db.GetDal<Employee>().Get(x => x.Id == 99));
            }
        }

        [Fact]
        public void GetIntoAPartialClassAndOneValue()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Get<T> fills a class that has no mapping attributes by matching its property
                // names to the entity's columns.
                EmployeeName bob = dal.Get<EmployeeName>(x => x.Id == 2);
                Assert.Equal("Bob", bob.Name);
                Assert.Equal(2, bob.Id);
                Assert.Equal("Cid", dal.Get(x => x.Name, x => x.Id == 3));
                // The same name-based mapping works from a Department DAL, where EmployeeName.Name
                // receives the department's name (department 1 is Sales).
                Assert.Equal("Sales", db.GetDal<Department>().Get<EmployeeName>(x => x.Id == 1).Name);
                // A nullable Age on both the entity and the target class still reads Bob's age of
                // 40.
                Assert.Equal(40, db.GetDal<EmployeeAge>().Get<NullableAge>(x => x.Id == 2).Age);
            }
        }

        [Fact]
        public void GetListCountAndSum()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Results come in Id order (2, 3, 5), and the nameless row 5 is returned with a
                // null Name.
                Assert.Equal(new[] { "Bob", "Cid", null }, dal.GetList(x => x.DeptId == 2).Select(x => x.Name));
                Assert.Equal(new[] { 1, 4 }, dal.GetList<EmployeeName>(x => x.DeptId == 1).Select(x => x.Id));
                Assert.Equal(3, dal.Count(x => x.Age >= 35));
                // Sum returns a value that has to be converted: in dept 2 the ages are 40 + 25 +
                // 35 = 100.
                Assert.Equal(100, Convert.ToInt32(dal.Sum(x => x.Age, x => x.DeptId == 2)));
            }
        }

        [Fact]
        public void EnumIsStoredAsItsNumber()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                Employee fay = NewEmployee("Fay");
                fay.Status = Status.Retired;
                dal.Add(fay, true);
                Assert.Equal(Status.Retired, dal.Get(x => x.Id == fay.Id).Status);
                // A FieldType.Enum property is stored as its numeric value, so Retired is read
                // back as 2 by a raw SELECT.
                Assert.Equal(2, Execute("SELECT Status FROM Employees WHERE Id = 6"));
                // A count of 2 means one seeded employee is already Retired, in addition to Fay.
                Assert.Equal(2, dal.Count(x => x.Status == Status.Retired));
            }
        }

        [Fact]
        public void UpdateByKeyRaisesTheVersion()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                Employee current = dal.Get(x => x.Id == 2);
                Employee stale = dal.Get(x => x.Id == 2);
                current.Age = 41;
                // Both copies were read with Version 1. The first update matches on Id and that
                // version, and raises the stored version to 2.
                Assert.Equal(1, dal.Update(current));
                stale.Age = 99;
                // The stale copy still has Version 1, so its update matches no row and returns 0,
                // leaving Age at 41.
                Assert.Equal(0, dal.Update(stale));
                Employee stored = dal.Get(x => x.Id == 2);
                Assert.Equal(41, stored.Age);
                Assert.Equal(2, stored.Version);
            }
        }

        [Fact]
        public void UpdateExAndUpdateList()
        {
            using (IDbProvider db = Open())
            {
                Assert.Equal(1, db.GetDal<Employee>().UpdateEx(new Department { Id = 2, Name = "R&D" }));
                Assert.Equal("R&D", db.GetDal<Department>().Get(x => x.Id == 2).Name);
                IDal<Employee> dal = db.GetDal<Employee>();
                IList<Employee> list = dal.GetList(x => x.DeptId == 1);
                // The in-memory version and the stored version are both set to 5 so that Ann's
                // versioned update still matches. If only one of them were changed, her row would
                // be skipped and the count would be 1.
                list[0].Version = 5;
                Execute("UPDATE Employees SET Version = 5 WHERE Id = 1");
                foreach (Employee e in list)
                {
                    e.Age = 60;
                }
                // Update(list) returns the total number of rows changed. After it, Ann's version
                // is 5+1 = 6 and Dan's is 1+1 = 2, in Id order.
                Assert.Equal(2, dal.Update(list));
                Assert.Equal(0, dal.Update(new List<Employee>()));
                Assert.Equal(new[] { 6, 2 }, dal.GetList(x => x.Age == 60).Select(x => x.Version));
            }
        }

        [Fact]
        public void UpdateByCondition()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Updating with an unmapped class under a condition writes its matching properties
                // to the rows the condition selects: only Cid, whose row is id 3.
                Assert.Equal(1, dal.Update(new EmployeeName { Id = 3, Name = "Cyd" }, x => x.Id == 3));
                Assert.Equal("Cyd", dal.Get(x => x.Id == 3).Name);
                int age = 70;
                // The member-init expression sets only Age, taking the captured local value 70, on
                // both dept 1 rows (ids 1 and 4).
                Assert.Equal(2, dal.Update(x => new Employee { Age = age }, x => x.DeptId == 1));
                Assert.Equal(new[] { 1, 4 }, dal.GetList(x => x.Age == 70).Select(x => x.Id));
            }
        }

        [Fact]
        public void DeleteByEntityListAndCondition()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Each delete returns the number of rows removed. The order here matters, because
                // each step changes which rows are left for the next one.
                Assert.Equal(1, dal.Delete(dal.Get(x => x.Id == 1)));
                // DeleteEx removes department 1 through an Employee DAL. Dan keeps DeptId 1 and is
                // still there afterwards.
                Assert.Equal(1, dal.DeleteEx(new Department { Id = 1 }));
                // In dept 2, Age < 40 selects Cid (25) and row 5 (35), so 2 rows are removed and
                // Bob remains for the next delete.
                Assert.Equal(2, dal.Delete(dal.GetList(x => x.DeptId == 2 && x.Age < 40)));
                Assert.Equal(1, dal.Delete(x => x.Name == "Bob"));
                Assert.Equal(new[] { 4 }, dal.GetList(x => x.Id > 0).Select(x => x.Id));
                Assert.Equal(1, db.GetDal<Department>().Count(x => x.Id > 0));
            }
        }

        [Fact]
        public void CommitKeepsAndRollbackUndoes()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                db.Begin();
                dal.Add(NewEmployee("Kept"));
                db.Commit();
                db.Begin();
                dal.Add(NewEmployee("Gone"));
                dal.Delete(x => x.Name == "Ann");
                // Rollback undoes both the insert and the delete made since Begin, while the row
                // committed earlier stays.
                db.Rollback();
                Assert.Equal(1, dal.Count(x => x.Name == "Kept"));
                Assert.Equal(0, dal.Count(x => x.Name == "Gone"));
                Assert.Equal(1, dal.Count(x => x.Name == "Ann"));
            }
            // Begins a transaction, inserts, and then throws inside the using block without
            // committing. The next check shows that disposing the provider in that state does not
            // keep the insert.
            Action lost = () =>
            {
                using (IDbProvider db = Open())
                {
                    db.Begin();
                    db.GetDal<Employee>().Add(NewEmployee("Lost"));
                    throw new InvalidOperationException();
                }
            };
            Assert.Throws<InvalidOperationException>(lost);
            using (IDbProvider db = Open())
            {
                Assert.Equal(0, db.GetDal<Employee>().Count(x => x.Name == "Lost"));
            }
        }

        [Fact]
        public void ConditionHelpersReachSql()
        {
            using (IDbProvider db = Open())
            {
                IDal<Employee> dal = db.GetDal<Employee>();
                // Like matches a substring, so "n" selects Ann and Dan.
                Assert.Equal(new[] { 1, 4 }, dal.GetList(x => x.Name.Like("n")).Select(x => x.Id));
                Assert.Equal(new[] { 4 }, dal.GetList(x => x.Age > 40 && x.Name.Like("an")).Select(x => x.Id));
                // RightLike matches at the start and LeftLike at the end, so "B" selects Bob and
                // "id" selects Cid.
                Assert.Equal(new[] { 2 }, dal.GetList(x => x.Name.RightLike("B")).Select(x => x.Id));
                Assert.Equal(new[] { 3 }, dal.GetList(x => x.Name.LeftLike("id")).Select(x => x.Id));
                // NotLike "n" leaves Bob and Cid. Row 5, whose Name is null, is not returned.
                Assert.Equal(new[] { 2, 3 }, dal.GetList(x => x.Name.NotLike("n")).Select(x => x.Id));
                Assert.Equal(new[] { 2, 5 }, dal.GetList(x => x.Id.In(new[] { 2, 5 })).Select(x => x.Id));
                Assert.Equal(new[] { 1, 4 }, dal.GetList(x => x.Id.NotIn(new[] { 2, 3, 5 })).Select(x => x.Id));
                // Between includes both bounds, so ages 30 (Ann) and 35 (row 5) match.
                Assert.Equal(new[] { 1, 5 }, dal.GetList(x => x.Age.Between(30, 35)).Select(x => x.Id));
                int[] others = { 2, 3, 5 };
                Assert.Equal(new[] { 1, 4 }, dal.GetList(x => x.Id.NotIn(others)).Select(x => x.Id));
                // A negated comparison and string.StartsWith are not translated by the DAL's
                // condition parser and throw NotSupportedException, even though the LINQ query
                // provider accepts StartsWith.
                Assert.Throws<NotSupportedException>(() => dal.GetList(x => !(x.Age > 30)));
                Assert.Throws<NotSupportedException>(() => dal.GetList(x => x.Name.StartsWith("A")));
            }
        }

        [Fact]
        public void DalAgentOpensItsOwnProviderForEachCall()
        {
            // Init returns the agent itself. The test opens no provider of its own, because each
            // agent call runs on a provider that the agent opens for the "Db1" key.
            IDalAgent<Employee> agent = new DalAgent<Employee>().Init("Db1");
            Employee fay = NewEmployee("Fay");
            agent.Add(fay, true);
            fay.Age = 21;
            Assert.Equal(1, agent.Update(fay));
            Assert.Equal(21, agent.Get(x => x.Id == fay.Id).Age);
            // Fay is now 21 and Cid is 25, so both have Age <= 25.
            Assert.Equal(2, agent.GetList(x => x.Age <= 25).Count);
            Assert.Equal(1, agent.Delete(fay));
            // After the add and the delete, the count is back to the five seeded employees.
            Assert.Equal(5, agent.Count(x => x.Id > 0));
        }
    }
}
