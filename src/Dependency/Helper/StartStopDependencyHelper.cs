/*
 * Keeps a reference count per connection string so that callers asking for equivalent connections
 * share one started dependency engine. Start and Stop both run under one lock and find an existing
 * entry through GetAvailableConnectionString, first by the string's hash code and then by
 * comparing selected connection string keys. The first Start for a connection starts the engine
 * and records an entry with a count of one. Each further matching Start adds one, and each Stop
 * removes one; when the count reaches zero the engine is stopped and the entry is dropped.
 */
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;

namespace ZENMETRA.DAL.Dependency.Helper
{
    internal class StartStopDependencyHelper<TDbDependencyType, TDbConnectionStringBuilder> : NSingleton<StartStopDependencyHelper<TDbDependencyType, TDbConnectionStringBuilder>>
        where TDbDependencyType : IDbDependency, new()
        where TDbConnectionStringBuilder : DbConnectionStringBuilder, new()
    {
        #region Declarations

        /// <summary>
        /// Guards _connectionStrings; every read and write of the dictionary happens inside a lock
        /// on this object.
        /// </summary>
        private object _locker = new object();

        /// <summary>
        /// Entries are keyed by the hash code of the string that created them; a later, differently
        /// written but equivalent string finds the same entry by key comparison and is never added
        /// as a key of its own.
        /// </summary>
        private Dictionary<int, ConnStringHitCountPair<TDbConnectionStringBuilder>> _connectionStrings =
                            new Dictionary<int, ConnStringHitCountPair<TDbConnectionStringBuilder>>();

        /// <summary>
        /// Only these keys decide whether two connection strings mean the same connection; other
        /// keys such as passwords or pooling options are ignored. Both spellings are listed because
        /// Contains is case-sensitive. PostgreSQL's builder names its keys Host, Port, Database and
        /// Username.
        /// </summary>
        private string[] keys = new string[] { "Data Source", "DATA SOURCE", "User ID", "USER ID", "Initial Catalog", "Host", "Port", "Database", "Username" };

        #endregion Declarations

        #region Start Stop Functions

        public void Start(string connectionString)
        {
            int hashCode = connectionString.GetHashCode();

            lock (_locker)
            {
                var connStrPair = this.GetAvailableConnectionString(hashCode, connectionString);

                if (connStrPair.NotAssigned())
                {
                    // The dependency object is created only to make these two calls and is
                    // disposed at once; this class keeps the count, not the engine object.
                    TDbDependencyType dependency = new TDbDependencyType();
                    dependency.StopDependency(connectionString);
                    dependency.StartDependency(connectionString);
                    dependency.Dispose();
                    // If StartDependency throws, nothing is added, so the next Start for the same
                    // string tries again.
                    _connectionStrings.Add(hashCode, new ConnStringHitCountPair<TDbConnectionStringBuilder>(connectionString));
                }
                else
                {
                    // Example: a second Start with the same server, user and catalog but another
                    // password finds this entry and raises HitCount from 1 to 2.
                    connStrPair.HitCount += 1;
                }
            }
        }

        public void Stop(string connectionString)
        {
            int hashCode = connectionString.GetHashCode();

            lock (_locker)
            {
                var connStrPair = this.GetAvailableConnectionString(hashCode, connectionString);

                // A Stop with no matching entry, including a repeated Stop after the count reached
                // zero, does nothing.
                if (connStrPair.NotAssigned())
                {
                    return;
                }

                connStrPair.HitCount -= 1;
                // Example: after two Starts the count is 2; the first Stop leaves 1 and returns,
                // and the second reaches 0 and stops the engine.
                if (connStrPair.HitCount > 0)
                {
                    return;
                }

                TDbDependencyType dependency = new TDbDependencyType();
                // Uses the string stored with the entry, not the argument, because the match may
                // have been made by keys on a differently written string.
                dependency.StopDependency(connStrPair.ConnectionString);
                dependency.Dispose();

                // Removes by the stored string's hash, the key the entry was added under, which
                // can differ from the argument's hashCode.
                _connectionStrings.Remove(connStrPair.ConnectionString.GetHashCode());
            }
        }

        /// <summary>
        /// calisma zamani rollerinden dolayi get runtimeCriteria'yi ezen fonksiyon.
        /// </summary>
        public virtual string GetRuntimeCriteria()
        {
            return string.Empty;
        }

        #endregion Start Stop Functions

        #region Helper Functions

        /// <summary>
        /// Returns the entry for an equivalent connection string, or null when there is none.
        /// </summary>
        private ConnStringHitCountPair<TDbConnectionStringBuilder> GetAvailableConnectionString(int hashCode, string connectionString)
        {
            if (_connectionStrings.ContainsKey(hashCode))
            {
                return _connectionStrings[hashCode];
            }

            // The argument is parsed only when the hash lookup misses; a malformed string makes
            // the builder's ConnectionString setter throw here.
            TDbConnectionStringBuilder builder = new TDbConnectionStringBuilder();
            builder.ConnectionString = connectionString;

            foreach (var item in _connectionStrings)
            {
                DbConnectionStringBuilder itemBuilder = item.Value.ConnectionStringBuilder;
                bool isMatch = true;
                // Only keys present in the stored entry are checked, so a key that exists only in
                // the argument is ignored. A key missing from the argument reads as null, which
                // Convert.ToString turns into an empty string. An entry that holds none of the
                // listed keys therefore matches any argument.
                foreach (var key in itemBuilder.Keys)
                {
                    if (this.keys.Contains(key.ToString()))
                    {
                        object value1;
                        object value2;
                        itemBuilder.TryGetValue(key.ToString(), out value1);
                        builder.TryGetValue(key.ToString(), out value2);
                        // CompareTo compares the text by case and culture, so "Data Source=db1"
                        // and "Data Source=DB1" do not match.
                        if (Convert.ToString(value1).CompareTo(Convert.ToString(value2)) != 0)
                        {
                            isMatch = false;
                            break;
                        }
                    }
                }

                if (isMatch)
                {
                    return item.Value;
                }
            }
            return null;
        }

        #endregion Helper Functions
    }

    #region Helper Dto

    /// <summary>
    /// connection string Rollerden dolayi farkli connectionStringler gelebiliyor.
    /// Bu sinif set edilen connStringleri tutmaktadir
    /// </summary>
    internal class ConnStringHitCountPair<TDbConnectionStringBuilder>
        where TDbConnectionStringBuilder : DbConnectionStringBuilder, new()
    {
        /// <summary>
        /// interface ile dependency eventine baglanilan connection string
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// connectionstring builder key'lerine gorem find yapabilmek icin connStr'yi tutar.
        /// </summary>
        public TDbConnectionStringBuilder ConnectionStringBuilder { get; set; }

        /// <summary>
        /// derinlik sayaci
        /// </summary>
        public int HitCount { get; set; }

        /// <summary>
        /// default ctor
        /// </summary>
        internal ConnStringHitCountPair() : this(string.Empty)
        { }

        /// <summary>
        /// overloaded ctor
        /// </summary>
        /// <param name="connString">connection string</param>
        internal ConnStringHitCountPair(string connString)
        {
            // Starts at one because the entry is created by the Start call that counts as its
            // first user.
            this.HitCount = 1;
            this.ConnectionString = connString;
            this.ConnectionStringBuilder = new TDbConnectionStringBuilder();
            // The string is parsed once here, so later lookups can read key values without parsing
            // it again.
            this.ConnectionStringBuilder.ConnectionString = connString;
        }
    }
    #endregion Helper Dto
}
