/*
 * Defines a disposable database dependency that is started and stopped for a connection string and
 * runs a command either synchronously or as a Task. It raises a change event carrying the
 * notification kind and the change arguments, and an error event for a failed command. The change
 * delegate passes the dependency itself, so a handler can read its Id, ServiceName or Command.
 */
using System;
using System.Threading.Tasks;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Base
{
    public interface IDbDependency : IDisposable
    {
        event DataChangeOccure DataChangeOccureEvent;       
        event CommandExecutionError CommandExecutionErrorEvent;
        string Id { get; }
        string ServiceName { get; }
        string Command { get; }
        NDbDependencySettings Settings { get; set; }

        void StartDependency(string connectionString);
        void StopDependency(string connectionString);
        Task RunDependencyAsync(string connectionString, string command);
        void RunDependency(string connectionString, string command);
        string GetDbTablePrefix(string tableSpace);

        string DependencyServiceCheckAliveCommand(string serviceName);

        
    }

    public delegate void DataChangeOccure(IDbDependency dependency, DependencyNotificationInfo notificationInfo, DataChangedEventArgs args);
}
