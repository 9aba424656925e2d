/*
 * Internal contract for the one database-specific cache that the provider holds per connection
 * string. It raises change, command-error, start and stop events. Most operations take a runtime
 * criteria string, and Get, GetEnumerator and StartListener also take a separate dependency
 * criteria, so one instance can serve several criteria values. Items need a parameterless
 * constructor and INDepCacheItem, so the cache can create them and fill them from a data reader.
 * Dispose(string) takes the criteria, unlike the parameterless IDisposable member.
 */
using System;
using System.Collections.Generic;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using System.Runtime.Caching;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency
{
    internal interface INdbDependencyCache<TCacheItemType> : IDisposable
            where TCacheItemType : INDepCacheItem, new()
    {
        event CacheDataChangeOccure OnCacheDataChangeOccured;
        event CommandExecutionError OnCommandExecutionError;
        event DependencyStart OnDependencyStart;
        event DependencyStop OnDependencyStop;


        string GetId(string runtimeCriteria);

        string GetServiceName(string runtimeCriteria);

        string DatabaseName { get; }
        string ServerAddress { get; }

        Object LastRowVersion { get; set; }

        NDbDependencySettings Settings { get; set; }

        
        bool DependencyServiceAlive(string runtimeCriteria, string serviceName);

        Dictionary<string, List<string>> GetTables();

        List<string> GetDatabases();

        TCacheItemType Get(string runtimeCriteria, string depenRuntimeCriteria, params string[] keys);

        IEnumerable<TCacheItemType> GetEnumerator(string runtimeCriteria, string depenRuntimeCriteria);

        void StartListener(string runtimeCriteria, string depenRuntimeCriteria);

        void Dispose(string runtimeCriteria);



    }
}
