/*
 * Reads a connection string and a table name from the command line, builds a cache provider for
 * that table, prints every cached row as column=value pairs, then prints one line per change event
 * until ReadLine returns. The settings are made once in the provider's constructor and handed back
 * by GetSettings. StartListener must run before the rows are printed, because it fills the column
 * list that the printing reads.
 */
using System;
using System.Linq;
using ZENMETRA.DAL.Dependency;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;

namespace ZENMETRA.DAL.Example
{
    /// <summary>
    /// Caches one PostgreSQL table, prints its rows, then prints each change to it until Enter is
    /// pressed or standard input ends.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The application's cache of the table.
        /// </summary>
        private class TableCacheProvider : NDbDependencyCacheProvider<NDefaultDepCacheItem>
        {
            private readonly NDbDependencySettings _settings;

            public TableCacheProvider(string connectionString, string tableName)
            {
                _settings = NDbDependencySettingsHelper.DependencySettingsByConnString(connectionString, 0).ExSettings(true, new NDepCacheItemType(tableName));
            }

            /// <summary>
            /// The table's columns, filled in by StartListener.
            /// </summary>
            public string[] Columns
            {
                get { return _settings.DbCommandType.Columns; }
            }

            protected override NDbDependencySettings GetSettings()
            {
                return _settings;
            }
        }

        public static int Main(string[] args)
        {
            // Exactly two arguments are needed; any other count prints the usage line and exits
            // with code 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- \"<connection string>\" <table>");
                return 1;
            }

            var provider = new TableCacheProvider(args[0], args[1]);
            // A null change list prints the notification followed by a colon and nothing else.
            // Otherwise each changed row becomes its key pairs, so two updated rows keyed by id
            // print as "Update: id=2; id=4".
            provider.OnCacheDataChangeOccured += (sender, info, changes) =>
                Console.WriteLine("{0}: {1}", info, changes == null ? string.Empty :
                    string.Join("; ", changes.Items.Select(item => string.Join(", ", item.PkColumns.Select(c => c.Key + "=" + c.Value)))));

            provider.StartListener();

            foreach (var row in provider.GetEnumerator())
                Console.WriteLine(string.Join(", ", provider.Columns.Select(c => c + "=" + row.GetColumnValue(c))));

            Console.WriteLine("Listening for changes; press Enter to stop.");
            Console.ReadLine();
            provider.DisposeAll();
            return 0;
        }
    }
}
