/*
 * Checks which cache engine a settings provider picks and which server and database names it
 * reports. Connection string keys choose among PostgreSQL, SQL Server and Oracle, while timer or
 * REST settings override that choice. Each engine's alive-check query is also checked for how it
 * embeds its argument.
 */
using ZENMETRA.DAL.Dependency;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    public class EngineChoiceTests
    {
        /// <summary>
        /// Builds settings with the same arguments the example program uses and returns the engine
        /// the provider chose.
        /// </summary>
        private static INdbDependencyCache<NDefaultDepCacheItem> EngineFor(string connectionString, NDepCacheItemType itemType)
        {
            return new SettingsProvider(NDbDependencySettingsHelper.DependencySettingsByConnString(connectionString, 0).ExSettings(true, itemType)).CurrentDbDependencyCache;
        }

        [Fact]
        public void SettingsTypeWinsOverConnectionString()
        {
            // The same SQL Server string with 5000 instead of 0 gives the timer-check engine.
            // Settings made from a REST address give the generic engine, which reports that
            // address as its server.
            var timer = new SettingsProvider(NDbDependencySettingsHelper.DependencySettingsByConnString("Data Source=mssql;Initial Catalog=sales", 5000).ExSettings(true, new NDepCacheItemType("orders")));
            var rest = new SettingsProvider(NDbDependencySettingsHelper.DependencySettingsByRestAddr("http://127.0.0.1/").ExSettings(new NDepCacheItemType("orders"), "list", "sub", "unsub"));

            Assert.IsType<TimerCheckDependencyCache<NDefaultDepCacheItem>>(timer.CurrentDbDependencyCache);
            Assert.IsType<GenericDependencyCache<NDefaultDepCacheItem>>(rest.CurrentDbDependencyCache);
            Assert.Equal("http://127.0.0.1/", rest.ServerAddress);
        }

        [Fact]
        public void ConnectionStringKeysChooseTheDatabase()
        {
            var postgre = EngineFor("Host=pg;Port=5432;Database=sales;Username=app", new NDepCacheItemType("orders"));
            var sqlServer = EngineFor("Data Source=mssql;Initial Catalog=sales", new NDepCacheItemType("orders"));
            // Host and Database keys mean PostgreSQL, and Data Source with Initial Catalog means
            // SQL Server. Data Source with User Id means Oracle, whose database name is the user.
            var oracle = EngineFor("Data Source=orcl;User Id=scott;Password=tiger", new NDepCacheItemType("orders"));

            Assert.IsType<PostgreSqlDependencyCache<NDefaultDepCacheItem>>(postgre);
            Assert.Equal("sales", postgre.DatabaseName);
            Assert.Equal("pg", postgre.ServerAddress);
            Assert.IsType<MsSqlDependencyCache<NDefaultDepCacheItem>>(sqlServer);
            Assert.Equal("sales", sqlServer.DatabaseName);
            Assert.Equal("mssql", sqlServer.ServerAddress);
            Assert.IsType<OracleSqlDependencyCache<NDefaultDepCacheItem>>(oracle);
            Assert.Equal("scott", oracle.DatabaseName);
        }

        [Fact]
        public void TableSpaceReplacesTheSqlServerCatalog()
        {
            // Server and Database keys also mean SQL Server, and the item type's TableSpace
            // replaces the database name.
            var engine = EngineFor("Server=mssql;Database=sales", new NDepCacheItemType("orders") { TableSpace = "archive" });

            Assert.IsType<MsSqlDependencyCache<NDefaultDepCacheItem>>(engine);
            Assert.Equal("archive", engine.DatabaseName);
        }

        [Fact]
        public void AliveCheckTextsKeepValuesInsideTheQuery()
        {
            var sqlServer = new MsSqlDependency();
            var postgre = new PostgreSqlDependency();

            // SQL Server's check quotes the name with inner quotes doubled and writes 'null' for
            // an empty one. PostgreSQL's check puts the number bare and writes null for "1; drop
            // table orders", so no text beyond a number reaches the query.
            Assert.Equal("SELECT count(*) FROM sys.services where name = 'O''Brien'", sqlServer.DependencyServiceCheckAliveCommand("O'Brien"));
            Assert.Equal("SELECT count(*) FROM sys.services where name = 'null'", sqlServer.DependencyServiceCheckAliveCommand(string.Empty));
            Assert.Equal("select count(*)::integer from pg_stat_activity where pid = 4711", postgre.DependencyServiceCheckAliveCommand("4711"));
            Assert.Equal("select count(*)::integer from pg_stat_activity where pid = null", postgre.DependencyServiceCheckAliveCommand("1; drop table orders"));
        }
    }
}
