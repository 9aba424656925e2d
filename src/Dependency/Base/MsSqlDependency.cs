/*
 * Wraps one ADO.NET SqlDependency so that SQL Server query notifications arrive through the events
 * of DbDependencyBase. The constructor creates the SqlDependency and subscribes to its OnChange.
 * StartDependency and StopDependency open and close the notification listener for a connection
 * string. RunDependency and RunDependencyAsync attach the dependency to a command and run it once,
 * which registers the subscription. Later server notifications come back through
 * _sqlDependency_OnChange, which turns them into change or error events.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Base
{
    internal class MsSqlDependency : DbDependencyBase
    {
        /// <summary>
        /// The only notification source for this instance; each run attaches its command to it, and
        /// Dispose sets it to null.
        /// </summary>
        private SqlDependency _sqlDependency;

        public MsSqlDependency()
        {
            _sqlDependency = new SqlDependency();
            // Subscribing here, before any command is attached, means notifications from the first
            // run already reach the handler.
            _sqlDependency.OnChange += _sqlDependency_OnChange;
            _id = _sqlDependency.Id;
        }

        void _sqlDependency_OnChange(object sender, SqlNotificationEventArgs e)
        {
            // Only these four values count as data changes; every other value goes to the error or
            // warning branches below.
            if (e.Info == SqlNotificationInfo.Insert ||
               e.Info == SqlNotificationInfo.Update ||
               e.Info == SqlNotificationInfo.Delete ||
               e.Info == SqlNotificationInfo.Truncate)
            {
                // The Insert start value is always overwritten, because the outer check lets only
                // the four values that the switch maps reach it.
                DependencyNotificationInfo notificationInfo = DependencyNotificationInfo.Insert;

                switch (e.Info)
                {
                    case SqlNotificationInfo.Delete:
                        notificationInfo = DependencyNotificationInfo.Delete;
                        break;
                    case SqlNotificationInfo.Insert:
                        notificationInfo = DependencyNotificationInfo.Insert;
                        break;
                    case SqlNotificationInfo.Update:
                        notificationInfo = DependencyNotificationInfo.Update;
                        break;
                    case SqlNotificationInfo.Truncate:
                        notificationInfo = DependencyNotificationInfo.Truncate;
                        break;
                    default:
                        break;
                }

                FireOnChangeEvents(notificationInfo, new DataChangedEventArgs());
            }
            else if (e.Info == SqlNotificationInfo.Invalid)
            {
                // Invalid is raised when the statement cannot be used for query notifications, so
                // it is reported as a command error that carries the command text.
                FireOnErrorEvents(new NDependencyCommandArgs()
                {
                    ExecutionStatus = ExecutionResult.Error,
                    Message = "Invalid Command",
                    RequestedCommand = this.Command,
                });
            }
            else
            {
                // Other values reach this branch, for example an expired or restarted
                // subscription. They are logged with their Info, Source and Type and then passed
                // on as an Error change with null arguments.
                NSingleton<NTrace>.Instance().Warn(string.Format("SqlDependency - {0} - {1} - {2}", e.Info.ToString(), e.Source.ToString(), e.Type.ToString()));
                FireOnChangeEvents(DependencyNotificationInfo.Error, null);
            }
        }

        /// <summary>
        /// Finds the notification service name by reflection. It reads the non-public static field
        /// s_serverUserHash of SqlDependency as a dictionary, takes its first value and that
        /// value's first value as a list, and reads the Service property of the list's first item.
        /// It assumes every level holds at least one entry, which needs SqlDependency.Start to have
        /// run.
        /// </summary>
        private void SetDependencyServiceName()
        {
            var cacheType = typeof(SqlDependency);
            FieldInfo info = cacheType.GetField("s_serverUserHash", BindingFlags.NonPublic | BindingFlags.Static);

            var dependencyCollection = (System.Collections.IDictionary)info.GetValue(null);

            var cacheEnumerator = dependencyCollection.Values.GetEnumerator();
            cacheEnumerator.MoveNext();
            var cacheElement = (System.Collections.IDictionary)cacheEnumerator.Current;
            var cacheElementValueEnumerator = cacheElement.Values.GetEnumerator();
            cacheElementValueEnumerator.MoveNext();
            var firstRequestElement = (System.Collections.IList)cacheElementValueEnumerator.Current;
            var cacheItem = firstRequestElement[0];
            var cacheItemType = cacheItem.GetType();
            var serviceNameProperty = cacheItemType.GetProperty("Service", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            this._serviceName = (string)serviceNameProperty.GetValue(cacheItem);
        }

        public override void StartDependency(string connectionString)
        {
            try
            {
                SqlDependency.Start(connectionString);
            }
            catch (InvalidOperationException innerEx)
            {
                // SqlDependency.Start reports a database without Service Broker as
                // InvalidOperationException; that exception is wrapped here with the command that
                // enables the broker.
                throw new Exception("Service broker must be enabled for database. Please run this command\r\n ALTER DATABASE DatabaseName SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE; GO", innerEx);
            }
        }

        public override void StopDependency(string connectionString)
        {
            SqlDependency.Stop(connectionString);
        }

        public async override Task RunDependencyAsync(string connectionString, string command)
        {
            // Connection and command are stored before the try block, so they are kept even when
            // the run fails.
            _connectionString = connectionString;
            _command = command;

            try
            {
                // The service name is looked up only once per instance, on the first run.
                if (_serviceName.NotAssigned())
                {
                    SetDependencyServiceName();
                }

                using (var connection = new SqlConnection(connectionString))
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = command;
                        // The dependency has to be attached before the command runs; the server
                        // creates the subscription when the command executes.
                        this._sqlDependency.AddCommandDependency(cmd);

                        await connection.OpenAsync();
                        using (SqlTransaction tran = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            cmd.Transaction = tran;
                            // The reader is opened and closed at once because only the execution
                            // matters, and CloseConnection closes the connection when the reader
                            // is disposed.
                            using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection))
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error("Run SqlDependency", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Synchronous copy of RunDependencyAsync with the same order of steps.
        /// </summary>
        public override void RunDependency(string connectionString, string command)
        {
            _connectionString = connectionString;
            _command = command;

            try
            {
                if (_serviceName.NotAssigned())
                {
                    SetDependencyServiceName();
                }

                using (var connection = new SqlConnection(connectionString))
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = command;
                        this._sqlDependency.AddCommandDependency(cmd);

                        connection.Open();
                        using (SqlTransaction tran = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                        {
                            cmd.Transaction = tran;
                            using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error("Run SqlDependency", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds a query that counts rows of sys.services with the given name, so 1 means the
        /// service exists. Quotes are doubled to keep the literal closed, so O'Brien becomes
        /// 'O''Brien'. A null or empty name is searched for as the text 'null'.
        /// </summary>
        public override string DependencyServiceCheckAliveCommand(string serviceName)
        {
            if(string.IsNullOrEmpty(serviceName))
                serviceName = "null";

            return "SELECT count(*) FROM sys.services where name = '" + serviceName.Replace("'", "''") + "'";
        }

        /// <summary>
        /// The handler is detached after base cleanup, so later notifications no longer reach this
        /// instance.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (_sqlDependency != null)
            {
                _sqlDependency.OnChange -= _sqlDependency_OnChange;
                _sqlDependency = null;
            }
        }

    }
}
