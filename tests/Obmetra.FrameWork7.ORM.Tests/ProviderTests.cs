/*
 * Tests how DbProvider.Init finds connection details by key: "Db1" resolves to a connection, "Db2"
 * is first registered at runtime in the default configer, and an unknown key throws.
 */
using System;
using Obmetra.FrameWork7.Services;
using Obmetra.FrameWork7.Services.ORM;
using Xunit;

namespace Obmetra.FrameWork7.ORM.Tests
{
    public class ProviderTests : DbTest
    {
        [Fact]
        public void InitReadsTheConfigSection()
        {
            using (IDbProvider db = new DbProvider().Init("Db1"))
            {
                // All five seeded employees have a positive age, so the count shows that the
                // provider reached the seeded database.
                Assert.Equal(5, db.GetDal<Employee>().Count(x => x.Age > 0));
            }
        }

        [Fact]
        public void InitFallsBackToTheDefaultConfiger()
        {
            // Registers connection details under a new key in the default configer, pointing at
            // the same database file, so Init can find "Db2" there. The two seeded departments
            // confirm the connection.
            ServiceFactory.GetDefaultConfiger().Set("Db2", new ConnInfo { ConnectionString = "Data Source=orm-tests.db", Provider = ProviderInfo.SqlServer });
            using (IDbProvider db = new DbProvider().Init("Db2"))
            {
                Assert.Equal(2, db.GetDal<Department>().Count(x => x.Id > 0));
            }
        }

        [Fact]
        public void InitOfAnUnknownKeyFails()
        {
            // Assert.Throws checks for the exact Exception type, not a subclass, and the assertion
            // that follows pins the message text exactly.
            Exception error = Assert.Throws<Exception>(() => new DbProvider().Init("NoSuchDb"));
            Assert.Equal("无法获取数据库连接信息", error.Message);
        }
    }
}
