/*
 * Base for change-notification dependencies. It holds the id, service name, command, connection
 * string and settings that derived classes fill in, exposes two events, and offers virtual hooks
 * that do nothing here. RunDependency only stores the connection string and the command, and
 * RunDependencyAsync runs it synchronously and returns an already completed task. Derived classes
 * raise the events through FireOnChangeEvents and FireOnErrorEvents. Dispose clears both events,
 * so those methods call no handler afterwards.
 */
using System;
using System.Threading.Tasks;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Base
{
    public class DbDependencyBase : IDbDependency, IDisposable
    {
        /// <summary>
        /// These fields are protected so derived constructors and overrides can set them directly;
        /// this class itself sets only _connectionString and _command.
        /// </summary>
        protected string _id, _serviceName, _command, _connectionString;
        protected NDbDependencySettings _settings;

        public event DataChangeOccure DataChangeOccureEvent;
        public event CommandExecutionError CommandExecutionErrorEvent;

        public string Id
        {
            get { return _id; }
        }

        public string ServiceName
        {
            get { return _serviceName; }
        }

        public string Command
        {
            get { return _command; }
        }

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public NDbDependencySettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public DbDependencyBase()
        {
        }

        public virtual void StartDependency(string connectionString)
        {
        }
        public virtual void StopDependency(string connectionString)
        {
        }
        public virtual Task RunDependencyAsync(string connectionString, string command)
        {
            // An exception from RunDependency is thrown straight to the caller rather than being
            // stored in the returned task.
            RunDependency(connectionString, command);
            return Task.CompletedTask;
        }
        public virtual void RunDependency(string connectionString, string command)
        {
            _connectionString = connectionString;
            _command = command;
        }
        public virtual string GetDbTablePrefix(string tableSpace)
        {
            return string.Empty;
        }
        public virtual string DependencyServiceCheckAliveCommand(string serviceName)
        {
            return null;
        }

        public virtual void Dispose()
        {
            DataChangeOccureEvent = null;
            CommandExecutionErrorEvent = null;
        }

        protected virtual void FireOnChangeEvents(DependencyNotificationInfo notificationInfo, DataChangedEventArgs args)
        {
            // The null check skips the call when no handler is attached, including after Dispose.
            if (DataChangeOccureEvent != null)
            {
                DataChangeOccureEvent(this, notificationInfo, args);
            }
        }
        protected virtual void FireOnErrorEvents(NDependencyCommandArgs args)
        {
            if (CommandExecutionErrorEvent != null)
            {
                CommandExecutionErrorEvent(this, args);
            }
        }
    }
}
