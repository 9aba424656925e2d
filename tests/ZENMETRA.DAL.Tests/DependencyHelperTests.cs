/*
 * Checks how the start-stop helper turns calls on connection strings into starts and stops of one
 * watch type, which CountingDependency counts. It also checks that the base watch keeps the
 * command it was run with. The helpers come from NSingleton, which keeps one instance per closed
 * generic type.
 */
using System.Data.SqlClient;
using System.Threading.Tasks;
using Npgsql;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.Helper;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    public class DependencyHelperTests
    {
        /// <summary>
        /// Counts the watches that the helper starts and stops.
        /// </summary>
        private class CountingDependency : DbDependencyBase
        {
            /// <summary>
            /// These fields are static, so both helpers in the test add to the same counts.
            /// </summary>
            public static int Starts, Stops;

            public override void StartDependency(string connectionString)
            {
                Starts++;
            }

            public override void StopDependency(string connectionString)
            {
                Stops++;
            }
        }

        [Fact]
        public void AConnectionSpelledAnotherWayCountsForItsOwnWatch()
        {
            var helper = NSingleton<StartStopDependencyHelper<CountingDependency, SqlConnectionStringBuilder>>.Instance();

            helper.Start("Data Source=one;Initial Catalog=sales");
            helper.Start("Data Source=two;Initial Catalog=stock");
            // The same server and database written with other casing and spacing is expected to
            // start no new watch, so Starts stays at 2.
            helper.Start("data source=two; initial catalog=stock");
            Assert.Equal(2, CountingDependency.Starts);

            helper.Stop("data source=two; initial catalog=stock");
            helper.Stop("Data Source=two;Initial Catalog=stock");
            Assert.Equal(3, CountingDependency.Stops);

            // A helper built on another connection-string builder type is a separate singleton.
            // Its two databases each start a watch, which takes Starts to 4.
            var postgreSql = NSingleton<StartStopDependencyHelper<CountingDependency, NpgsqlConnectionStringBuilder>>.Instance();
            postgreSql.Start("Host=db;Database=sales");
            postgreSql.Start("Host=db;Database=stock");
            Assert.Equal(4, CountingDependency.Starts);
        }

        [Fact]
        public async Task RunDependencyAsyncCanBeAwaited()
        {
            var dependency = new DbDependencyBase();

            await dependency.RunDependencyAsync("Data Source=one", "SELECT id FROM orders");
            Assert.Equal("SELECT id FROM orders", dependency.Command);
        }
    }
}
