/*
 * Declares the mapped entity classes and unmapped projection classes used by every test, plus the
 * base class that prepares the database for each test. The module initializer registers the
 * ADO.NET factory under the "System.Data.SqlClient" name before any test code runs, so the library
 * and Execute can both look it up. The DbTest constructor then reruns schema.sql, and because
 * xUnit creates a new test-class instance for each test, every test starts from the same seed
 * rows. Tests open providers with Open and make direct SQL checks with Execute, both against the
 * same database file.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using Obmetra.FrameWork7.Services.ORM;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obmetra.FrameWork7.ORM.Tests
{
    public enum Status
    {
        /// <summary>
        /// The numeric values are what is stored in the database, so 2 is what a raw SELECT on
        /// Status returns.
        /// </summary>
        Active = 1,
        Retired = 2
    }

    [Entity(TableName = "Employees")]
    public class Employee
    {
        [Property(FieldName = "Id", FieldType = FieldType.Id, IsPk = true)]
        public int Id { get; set; }

        [Property(FieldName = "Name")]
        public string Name { get; set; }

        [Property(FieldName = "Age")]
        public int Age { get; set; }

        [Property(FieldName = "DeptId")]
        public int DeptId { get; set; }

        [Property(FieldName = "Salary")]
        public decimal Salary { get; set; }

        [Property(FieldName = "Status", FieldType = FieldType.Enum)]
        public Status Status { get; set; }

        /// <summary>
        /// Updates filter on this column and increase it, which is what the tests that rely on the
        /// version check depend on.
        /// </summary>
        [Property(FieldName = "Version", FieldType = FieldType.Version)]
        public int Version { get; set; }
    }

    /// <summary>
    /// Some of Employee's properties.
    /// </summary>
    public class EmployeeName
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Maps the same Employees table a second time, with Age as a nullable int.
    /// </summary>
    [Entity(TableName = "Employees")]
    public class EmployeeAge
    {
        [Property(FieldName = "Id", FieldType = FieldType.Id, IsPk = true)]
        public int Id { get; set; }

        [Property(FieldName = "Age")]
        public int? Age { get; set; }
    }

    /// <summary>
    /// EmployeeAge's nullable age.
    /// </summary>
    public class NullableAge
    {
        public int? Age { get; set; }
    }

    [Entity(TableName = "Departments")]
    public class Department
    {
        [Property(FieldName = "Id", FieldType = FieldType.Id, IsPk = true)]
        public int Id { get; set; }

        [Property(FieldName = "Name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// A third mapping of Employees that carries DeptName, a property with no database column. It
    /// is filled only by explicit join selects, or read through the Dept navigation property in
    /// LINQ joins.
    /// </summary>
    [Entity(TableName = "Employees")]
    public class EmployeeView
    {
        [Property(FieldName = "Id", FieldType = FieldType.Id, IsPk = true)]
        public int Id { get; set; }

        [Property(FieldName = "Name")]
        public string Name { get; set; }

        [Property(FieldName = "DeptId")]
        public int DeptId { get; set; }

        [Property(FieldName = "DeptName", FieldType = FieldType.NoMappingDb)]
        public string DeptName { get; set; }

        /// <summary>
        /// Not mapped: a navigation property that a LINQ join reads through.
        /// </summary>
        public Department Dept { get; set; }
    }

    [Entity(TableName = "Customers")]
    public class Customer
    {
        [Property(FieldName = "Id", FieldType = FieldType.Id, IsPk = true)]
        public int Id { get; set; }

        [Property(FieldName = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// FieldType.Encrypt makes the DAL store this value as bytes that are not the readable
        /// text, and decrypt it on every read.
        /// </summary>
        [Property(FieldName = "Phone", FieldType = FieldType.Encrypt)]
        public string Phone { get; set; }
    }

    /// <summary>
    /// Registers the SQL Server stand-in before any test touches the library, and lays the schema
    /// and its five employees and two departments afresh before each test.
    /// </summary>
    public abstract class DbTest
    {
        /// <summary>
        /// The module initializer runs once, before any test code in the assembly.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlServerFactory.Instance);
        }

        protected DbTest()
        {
            // Uses the copy of schema.sql in the test output folder. It is run as a single batch
            // through Execute.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        }

        protected static IDbProvider Open()
        {
            // "Db1" is the connection key that the provider looks up when it is initialised.
            return new DbProvider().Init("Db1");
        }

        /// <summary>
        /// Uses its own connection rather than the library's, so the checks it makes are
        /// independent of the code under test. ExecuteScalar returns the first column of the first
        /// row, or null when there are no rows, so the same helper serves for schema batches and
        /// for single-value reads.
        /// </summary>
        protected static object Execute(string sql)
        {
            using (DbConnection conn = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection())
            {
                conn.ConnectionString = "Data Source=orm-tests.db";
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
