/*
 * Runs the PostgreSQL cache against a live database reached through TestDatabase's connection
 * string. Each test makes its own table and starts a provider on it. It then changes rows from
 * another connection and uses WaitFor to wait until the provider's events and cached values
 * follow. DisposeAll in a finally stops the listener even when an assertion fails. The assertions
 * expect each new table to hold ids 1, 2 and 3 named one, two and three.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using ZENMETRA.DAL.Dependency;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.DAL.Dependency.Helper;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    /// <summary>
    /// The PostgreSQL engine against a real server. The tests share the trigger functions of the
    /// database, so they run one after another, each on its own table.
    /// </summary>
    [Collection("PostgreSQL")]
    public class PostgreSqlCacheTests
    {
        /// <summary>
        /// Builds its settings the same way as the example program, but for the fixed table zt_lazy
        /// and on the lazy-loading provider base.
        /// </summary>
        private class LazyOrdersProvider : NDbDependencyLazyLoadCacheProvider<NDefaultDepCacheItem>
        {
            protected override NDbDependencySettings GetSettings()
            {
                return NDbDependencySettingsHelper.DependencySettingsByConnString(TestDatabase.ConnectionString, 0).ExSettings(true, new NDepCacheItemType("zt_lazy"));
            }
        }

        private static string Name(NDefaultDepCacheItem item)
        {
            return item.GetColumnValue<string>("name");
        }

        /// <summary>
        /// Runs the action and fails when it has not returned within 20 seconds.
        /// </summary>
        private static void Returns(Action action)
        {
            // Running the action on a pool thread lets the test fail instead of hanging when the
            // action blocks; Wait returns false after 20 seconds.
            Assert.True(Task.Run(action).Wait(TimeSpan.FromSeconds(20)), "did not return");
        }

        [Fact]
        public void StartListenerLoadsTheTableAndAddsRowVersionAndTriggers()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_load"));
            try
            {
                provider.StartListener();

                // The names are sorted so the check does not depend on the order in which the
                // cache enumerates its rows.
                Assert.Equal(new[] { "one", "three", "two" }, provider.GetEnumerator().Select(Name).OrderBy(n => n));
                Assert.Equal("two", Name(provider.Get("2")));
                // Get takes the key as text and gives null for a key with no row.
                Assert.Null(provider.Get("9"));
                // Starting the listener is expected to add one rv column and two distinct triggers
                // to the table. The expected values are long because count(*) comes back as a
                // bigint.
                Assert.Equal(1L, TestDatabase.Scalar("SELECT count(*) FROM information_schema.columns WHERE table_name = 'zt_load' AND column_name = 'rv'"));
                Assert.Equal(2L, TestDatabase.Scalar("SELECT count(DISTINCT trigger_name) FROM information_schema.triggers WHERE event_object_table = 'zt_load'"));
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void ChangesFromAnotherConnectionRaiseEventsWithKeys()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_change"));
            var events = new ConcurrentQueue<Tuple<DependencyNotificationInfo, NDepChangeItemPkList>>();
            provider.OnCacheDataChangeOccured += (sender, info, items) => events.Enqueue(Tuple.Create(info, items));
            try
            {
                provider.StartListener();

                // Each change is made through TestDatabase on another connection, and the test
                // waits for the event count to grow before checking. The event carries the kind of
                // change and the changed row's key, and Get then shows the new value.
                TestDatabase.Execute("UPDATE zt_change SET name = @p0 WHERE id = @p1", "deux", 2);
                Assert.True(TestDatabase.WaitFor(() => events.Count == 1));
                Assert.Equal(DependencyNotificationInfo.Update, events.Last().Item1);
                Assert.Equal(2, Assert.Single(events.Last().Item2.Items).PkColumns["id"]);
                Assert.Equal("deux", Name(provider.Get("2")));

                TestDatabase.Execute("INSERT INTO zt_change (id, name) VALUES (@p0, @p1)", 4, "four");
                Assert.True(TestDatabase.WaitFor(() => events.Count == 2));
                Assert.Equal(DependencyNotificationInfo.Insert, events.Last().Item1);
                // The key column is looked up as ID here and as id above, so the key dictionary is
                // expected to ignore case.
                Assert.Equal(4, Assert.Single(events.Last().Item2.Items).PkColumns["ID"]);
                Assert.Equal("four", Name(provider.Get("4")));

                TestDatabase.Execute("DELETE FROM zt_change WHERE id = @p0", 1);
                Assert.True(TestDatabase.WaitFor(() => events.Count == 3));
                Assert.Equal(DependencyNotificationInfo.Delete, events.Last().Item1);
                Assert.Null(provider.Get("1"));
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void LazyProviderLoadsRowsOnDemand()
        {
            // The table is created first because this provider is never started. Get alone is
            // expected to read rows, including one inserted after the provider was made, without
            // waiting for any event.
            TestDatabase.CreateTable("zt_lazy");
            var provider = new LazyOrdersProvider();
            try
            {
                Assert.Equal("three", Name(provider.Get("3")));
                Assert.Null(provider.Get("99"));

                TestDatabase.Execute("INSERT INTO zt_lazy (id, name) VALUES (@p0, @p1)", 5, "five");
                Assert.Equal("five", Name(provider.Get("5")));
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void RuntimeCriteriaLimitTheCachedRows()
        {
            // Criteria is set before StartListener, so only rows 2 and 3 are loaded, and the
            // update of row 3 gives one event keyed by 3.
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_criteria")) { Criteria = "id = 3 OR id = 2" };
            var events = new ConcurrentQueue<NDepChangeItemPkList>();
            provider.OnCacheDataChangeOccured += (sender, info, items) => events.Enqueue(items);
            try
            {
                provider.StartListener();

                Assert.Equal(new[] { "three", "two" }, provider.GetEnumerator().Select(Name).OrderBy(n => n));
                Assert.Null(provider.Get("1"));

                TestDatabase.Execute("UPDATE zt_criteria SET name = @p0 WHERE id = @p1", "trois", 3);
                Assert.True(TestDatabase.WaitFor(() => events.Count == 1));
                Assert.Equal(3, Assert.Single(events.Single().Items).PkColumns["id"]);
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void WhileTheDatabaseCannotBeReachedTheCacheIsEmpty()
        {
            // Port 1 leaves the server unreachable. StartListener is expected not to throw, and
            // the cache is expected to stay empty.
            var builder = new NpgsqlConnectionStringBuilder(TestDatabase.ConnectionString) { Port = 1 };
            var provider = new SettingsProvider(NDbDependencySettingsHelper.DependencySettingsByConnString(builder.ConnectionString, 0).ExSettings(true, new NDepCacheItemType { TableName = "zt_unreachable" }));
            try
            {
                provider.StartListener();

                Assert.Null(provider.Get("1"));
                Assert.Empty(provider.GetEnumerator());
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void StartingFromAnEarlierRowVersionReportsOfflineChanges()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_offline"));
            var events = new ConcurrentQueue<Tuple<DependencyNotificationInfo, NDepChangeItemPkList>>();
            provider.OnCacheDataChangeOccured += (sender, info, items) => events.Enqueue(Tuple.Create(info, items));
            try
            {
                // The first start and DisposeAll leave the table with its row-version column.
                // Setting LastRowVersion to the current maximum, then updating row 3 while nothing
                // listens, makes the next start report that update as OfflineChanges with the new
                // maximum row version.
                provider.StartListener();
                provider.DisposeAll();

                provider.LastRowVersion = TestDatabase.Scalar("SELECT max(rv) FROM zt_offline");
                TestDatabase.Execute("UPDATE zt_offline SET name = @p0 WHERE id = @p1", "trois", 3);
                provider.StartListener();

                Assert.True(TestDatabase.WaitFor(() => events.Any(e => e.Item1 == DependencyNotificationInfo.OfflineChanges)));
                var offline = events.Single(e => e.Item1 == DependencyNotificationInfo.OfflineChanges).Item2;
                Assert.Equal(3, Assert.Single(offline.Items).PkColumns["id"]);
                Assert.Equal(TestDatabase.Scalar("SELECT max(rv) FROM zt_offline"), offline.MaxRowVersion);
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void ListenerHasAnIdThatIsAliveAndTheConnectionsNames()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_alive"));
            var builder = new NpgsqlConnectionStringBuilder(TestDatabase.ConnectionString);
            try
            {
                provider.StartListener();

                // Id may still be null when StartListener returns, so the test waits for it. The
                // Id is then expected to name a live server process by DependencyServiceAlive,
                // while "0" does not.
                Assert.True(TestDatabase.WaitFor(() => provider.Id != null));
                Assert.True(provider.DependencyServiceAlive(provider.Id));
                Assert.False(provider.DependencyServiceAlive("0"));
                Assert.Equal(builder.Database, provider.DatabaseName);
                Assert.Equal(builder.Host, provider.ServerAddress);
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void ADroppedListenerConnectionIsReportedAndTheListenerStartsAgain()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_dropped"));
            var events = new ConcurrentQueue<DependencyNotificationInfo>();
            int stops = 0;
            provider.OnDependencyStop += sender => Interlocked.Increment(ref stops);
            provider.OnCacheDataChangeOccured += (sender, info, items) => events.Enqueue(info);
            try
            {
                provider.StartListener();
                Assert.True(TestDatabase.WaitFor(() => provider.Id != null));
                var id = provider.Id;

                // Id is passed to pg_terminate_backend as a process number. Ending that backend
                // must raise OnDependencyStop once and produce a new Id, after which changes are
                // reported and cached again.
                TestDatabase.Execute("SELECT pg_terminate_backend(@p0)", int.Parse(id));
                Assert.True(TestDatabase.WaitFor(() => stops == 1 && provider.Id != null && provider.Id != id));

                TestDatabase.Execute("UPDATE zt_dropped SET name = @p0 WHERE id = @p1", "deux", 2);
                Assert.True(TestDatabase.WaitFor(() => events.Contains(DependencyNotificationInfo.Update)));
                Assert.Equal("deux", Name(provider.Get("2")));
            }
            finally
            {
                provider.DisposeAll();
            }
        }

        [Fact]
        public void TablesAndDatabasesAreListed()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_schema"));

            // GetTables maps each table name to its column names. It and GetDatabases are called
            // here without starting the listener.
            Assert.Equal(new[] { "id", "name" }, provider.GetTables()["zt_schema"].OrderBy(c => c));
            Assert.Contains(new NpgsqlConnectionStringBuilder(TestDatabase.ConnectionString).Database, provider.GetDatabases());
        }

        [Fact]
        public void DisposeRightAfterStartStopsTheListenerAndGetStartsAgain()
        {
            var provider = new OrdersProvider(TestDatabase.CreateTable("zt_stop"));
            int stops = 0;
            provider.OnDependencyStop += sender => stops++;

            // Dispose called straight after StartListener must return and raise one stop. Get on
            // the disposed provider loads again, so the following DisposeAll raises a second stop,
            // and a fresh StartListener leads to a third.
            provider.StartListener();
            Returns(provider.Dispose);
            Assert.Equal(1, stops);

            Assert.Equal("one", Name(provider.Get("1")));
            Returns(provider.DisposeAll);
            Assert.Equal(2, stops);

            provider.StartListener();
            Returns(provider.DisposeAll);
            Assert.Equal(3, stops);
        }

        [Fact]
        public void StartOnAMissingTableThrowsAndCanStartAgain()
        {
            // Starting on a table that does not exist throws the server's PostgresException, and
            // the same provider can start once the table is made.
            TestDatabase.Execute("DROP TABLE IF EXISTS zt_missing");
            var provider = new OrdersProvider("zt_missing");
            try
            {
                Assert.ThrowsAny<PostgresException>(() => provider.StartListener());

                TestDatabase.CreateTable("zt_missing");
                provider.StartListener();
                Assert.Equal("one", Name(provider.Get("1")));
            }
            finally
            {
                provider.DisposeAll();
            }
        }
    }
}
