/*
 * Shared test support: TestDatabase opens a fresh Npgsql connection for each statement, seeds
 * tables and polls conditions that settle asynchronously. Two small providers subclass
 * NDbDependencyCacheProvider to supply settings and criteria. OrdersProvider builds
 * connection-string settings for one table and exposes public fields that tests change between
 * calls. SettingsProvider returns whatever settings and criteria it was built with.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Npgsql;
using ZENMETRA.DAL.Dependency;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;

namespace ZENMETRA.DAL.Tests
{
    /// <summary>
    /// The PostgreSQL database of the tests, from the setting ZENMETRA_TEST_PG, which .ci/run sets.
    /// </summary>
    internal static class TestDatabase
    {
        /// <summary>
        /// Read once, when the class is first used. The literal after ?? applies only when the
        /// variable is unset.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("ZENMETRA_TEST_PG")
            ?? "Host=127.0.0.1;Port=5432;Username=zenmetra;Password=zenmetra;Database=zenmetra_test";

        /// <summary>
        /// Makes the table anew with the rows (1, one), (2, two) and (3, three).
        /// </summary>
        public static string CreateTable(string tableName)
        {
            // The table name goes into the SQL text as is, so it must be a valid identifier.
            // Dropping first gives every caller the same three fresh rows.
            Execute("DROP TABLE IF EXISTS " + tableName + "; CREATE TABLE " + tableName + " (id integer PRIMARY KEY, name text)");
            var names = new[] { "one", "two", "three" };
            // Ids start at 1, so names[id - 1] pairs 1 with one, 2 with two and 3 with three.
            for (int id = 1; id <= names.Length; id++)
                Execute("INSERT INTO " + tableName + " (id, name) VALUES (@p0, @p1)", id, names[id - 1]);
            return tableName;
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, conn))
            {
                // Value i binds to @p{i}, so the SQL must name its parameters @p0, @p1 and so on,
                // in argument order.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);

                conn.Open();
                // Returns the first column of the first row, or null when there is no row. Execute
                // reuses this and discards the result.
                return command.ExecuteScalar();
            }
        }

        public static void Execute(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        /// <summary>
        /// Polls the condition until it holds or 20 seconds pass.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the first sleep, so one that already holds returns
            // at once. Otherwise it is retried every 50 ms, and the false after 20 seconds lets
            // Assert.True fail the test.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// A cache of one test table, written as an application writes its provider.
    /// </summary>
    internal class OrdersProvider : NDbDependencyCacheProvider<NDefaultDepCacheItem>
    {
        private readonly string _tableName;

        /// <summary>
        /// These are public fields so a test can change the criteria and row version the provider
        /// reports between calls.
        /// </summary>
        public string Criteria = string.Empty;
        public object LastRowVersion;

        public OrdersProvider(string tableName)
        {
            _tableName = tableName;
        }

        protected override NDbDependencySettings GetSettings()
        {
            return NDbDependencySettingsHelper.DependencySettingsByConnString(TestDatabase.ConnectionString, 0).ExSettings(true, new NDepCacheItemType { TableName = _tableName });
        }

        protected override string GetRuntimeCriteria()
        {
            return Criteria;
        }

        protected override object GetLastCheckedRowVersion()
        {
            return LastRowVersion;
        }
    }

    /// <summary>
    /// A provider over the settings and runtime criteria it is given.
    /// </summary>
    internal class SettingsProvider : NDbDependencyCacheProvider<NDefaultDepCacheItem>
    {
        private readonly NDbDependencySettings _settings;
        private readonly string _criteria;

        /// <summary>
        /// The criteria defaults to an empty string, and GetRuntimeCriteria hands it back
        /// unchanged.
        /// </summary>
        public SettingsProvider(NDbDependencySettings settings, string criteria = "")
        {
            _settings = settings;
            _criteria = criteria;
        }

        protected override NDbDependencySettings GetSettings()
        {
            return _settings;
        }

        protected override string GetRuntimeCriteria()
        {
            return _criteria;
        }
    }
}
