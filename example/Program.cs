/*
 * Sets up the database, then makes a small round trip through the ORM. The connection string comes
 * from the obmetraOrm configuration section, and a plain ADO.NET connection lays the schema. A
 * DbProvider opened on the same key, Db1, then adds two Person rows and prints those whose Age is
 * above zero.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using Obmetra.FrameWork7.ORM;
using Obmetra.FrameWork7.ORM.Config;
using Obmetra.FrameWork7.Services.ORM;
using SqlServerStandIn;

namespace Example
{
    [Entity(TableName = "People")]
    public class Person
    {
        [Property(FieldName = "Id", FieldType = FieldType.Id, IsPk = true)]
        public int Id { get; set; }

        [Property(FieldName = "Name")]
        public string Name { get; set; }

        [Property(FieldName = "Age")]
        public int Age { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            // The host's part: register the SQL Server stand-in before the library first touches
            // its provider, and lay the table from the schema beside this program.
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlServerFactory.Instance);
            // GetSection gives null when the configuration has no obmetraOrm section; the cast
            // still passes, and the read of DbConfigs below then throws.
            ConfigSetting setting = (ConfigSetting)ConfigurationManager.GetSection("obmetraOrm");
            using (DbConnection conn = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection())
            {
                conn.ConnectionString = setting.DbConfigs["Db1"].ConnStr;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // The schema file is looked up beside the built program, not in the working
                    // directory, so schema.sql must be copied to the output folder.
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                    cmd.ExecuteNonQuery();
                }
            }

            using (IDbProvider db = new DbProvider().Init("Db1"))
            {
                IDal<Person> people = db.GetDal<Person>();
                people.Add(new Person { Name = "Ann", Age = 30 }, true);
                people.Add(new Person { Name = "Bob", Age = 40 }, true);
                foreach (Person person in people.GetList(x => x.Age > 0))
                {
                    Console.WriteLine("{0} {1} {2}", person.Id, person.Name, person.Age);
                }
            }
        }
    }
}
