using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using ZENMETRA.Common.Types.Patterns;

namespace ZENMETRA.DAL.Dependency.Base
{
    /// <summary>
    /// Oracle Sql Dependency Class.
    /// </summary>
    internal class OracleSqlDependency : DbDependencyBase
    {
        #region Variable(s)

        /// <summary>
        /// The sql dependency
        /// </summary>
        private OracleDependency _sqlDependency;

        /// <summary>
        /// The connection
        /// </summary>
        private OracleConnection _connection;

        #endregion Variable(s)

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="OracleSqlDependency"/> class.
        /// </summary>
        public OracleSqlDependency()
        {
        }

        /// <summary>
        /// Handles the OnChange event of the _sqlDependency control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="OracleNotificationEventArgs" /> instance containing the event data.</param>
        private void _sqlDependency_OnChange(object sender, OracleNotificationEventArgs e)
        {
            // Delete, Insert and Update become change events, Error goes to the error event, and
            // Startup, sent when the database is up again, re-registers. Every other info value is
            // ignored.
            if (e.Info == OracleNotificationInfo.Delete || e.Info == OracleNotificationInfo.Insert || e.Info == OracleNotificationInfo.Update)
            {
                var notificationInfo = DependencyNotificationInfo.Insert;
                switch (e.Info)
                {
                    case OracleNotificationInfo.Delete:
                        notificationInfo = DependencyNotificationInfo.Delete;
                        break;

                    case OracleNotificationInfo.Insert:
                        notificationInfo = DependencyNotificationInfo.Insert;
                        break;

                    case OracleNotificationInfo.Update:
                        notificationInfo = DependencyNotificationInfo.Update;
                        break;
                }

                var rowIds = new List<object>();

                if (e.Details.Assigned() && e.Details.Rows.Assigned())
                {
                    for (int i = 0; i < e.Details.Rows.Count; i++)
                    {
                        // "rowid" is read from each detail row, so RowIds holds Oracle ROWIDs
                        // rather than key values.
                        rowIds.Add(e.Details.Rows[i]["rowid"]);
                    }
                }

                FireOnChangeEvents(notificationInfo, new DataChangedEventArgs(rowIds.ToArray()));
            }
            else if (e.Info == OracleNotificationInfo.Error)
            {
                FireOnErrorEvents(new NDependencyCommandArgs()
                {
                    ExecutionStatus = ExecutionResult.Error,
                    Message = "Error",
                    RequestedCommand = this.Command
                });
            }
            else if (e.Info == OracleNotificationInfo.Startup)
            {
                // The old registration is dropped without RemoveRegistration, then the stored
                // command is registered again synchronously.
                Internal_Dispose(false);

                RunDependency(_connectionString, this._command, false);
            }
        }

        /// <summary>
        /// Checks the state of the command.
        /// </summary>
        /// <param name="command">The command.</param>
        private void CheckCommandState(string command)
        {
            // The check runs only when the command has a where clause and a query was registered.
            // A null command throws here.
            if (!command.ToLowerInvariant().Contains(" where ") || _sqlDependency.RegisteredQueryIDs.Count == 0)
            {
                return;
            }

            using (OracleCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT QUERYTEXT FROM USER_CQ_NOTIFICATION_QUERIES WHERE QUERYID = {0}",
                            _sqlDependency.RegisteredQueryIDs[0].ToString());

                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }

                // If the stored query text has lost its " where ", the registration is not limited
                // by the requested criteria, which is reported as a Warning.
                var cmdStr = (string)cmd.ExecuteScalar();

                if (cmdStr.Assigned())
                    if (!cmdStr.ToLowerInvariant().Contains(" where "))
                    {
                        FireOnErrorEvents(new NDependencyCommandArgs()
                        {
                            ExecutedCommand = cmdStr,
                            ExecutionStatus = ExecutionResult.Warning,
                            RequestedCommand = command,
                            Message = "Requested command criteria error"
                        });
                    }
            }
        }

        /// <summary>
        /// Executes the dep.
        /// </summary>
        /// <param name="cmd">The command.</param>
        private void ExecuteDep(OracleCommand cmd)
        {
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }

            // Running the query is what registers the dependency. The reader is discarded, and
            // CloseConnection closes _connection when it is disposed.
            using (var dr = cmd.ExecuteReader(CommandBehavior.CloseConnection))
            {
            }
        }

        /// <summary>
        /// Executes the dep.
        /// </summary>
        /// <param name="cmd">The command.</param>
        private async Task ExecuteDepAsync(OracleCommand cmd)
        {
            if (_connection.State != ConnectionState.Open)
            {
                await _connection.OpenAsync();
            }

            using (var dr = await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection))
            {
            }
        }

        /// <summary>
        /// Runs the dependency.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="command">The command.</param>
        /// <param name="async">if set to <c>true</c> [asynchronous].</param>
        /// <exception cref="Exception"></exception>
        private void RunDependency(string connectionString, string command, bool async = false)
        {
            try
            {
                _connectionString = connectionString;
                _command = command;
                _connection = new OracleConnection(connectionString);

                using (OracleCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = command;
                    // Per the Oracle.ManagedDataAccess signature, this stays registered after the
                    // first notification, times out after 50000 seconds and is not persistent.
                    _sqlDependency = new OracleDependency(cmd, false, 50000, false);
                    _sqlDependency.OnChange += _sqlDependency_OnChange;
                    _id = _sqlDependency.Id;
                    // AddRowid must be set before execution so that notifications carry the ROWIDs
                    // read in the OnChange handler.
                    cmd.AddRowid = true;

                    if (async)
                    {
                        // The registration is waited for, so the command is not disposed while it
                        // runs, CheckCommandState finds its query id, and its errors reach the
                        // catch below.
                        ExecuteDepAsync(cmd).GetAwaiter().GetResult();
                    }
                    else
                    {
                        ExecuteDep(cmd);
                    }

                    CheckCommandState(command);
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Internals the dispose.
        /// </summary>
        /// <param name="removeRegistration">if set to <c>true</c> [remove registration].</param>
        private void Internal_Dispose(bool removeRegistration = true)
        {
            // With removeRegistration false only the handler and the fields are cleared; the
            // database registration is left alone.
            if (_sqlDependency.Assigned())
            {
                if (_connection.Assigned())
                {
                    if (removeRegistration)
                    {
                        if (_connection.State != ConnectionState.Open)
                        {
                            _connection.Open();
                        }

                        try
                        {
                            // A failed removal is ignored so the connection is still closed and
                            // disposed.
                            _sqlDependency.RemoveRegistration(_connection);
                        }
                        catch (Exception)
                        {
                           
                        }

                        _connection.Close();
                    }

                    _connection.Dispose();
                    _connection = null;
                }

                _sqlDependency.OnChange -= _sqlDependency_OnChange;
                _sqlDependency = null;
            }
        }

        #endregion Constructor(s)

        #region Method(s)

        /// <summary>
        /// Runs the dependency.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        public override async Task RunDependencyAsync(string connectionString, string command)
        {
            // The returned task completes when the query has run and the registration is checked.
            RunDependency(connectionString, command, true);
        }

        /// <summary>
        /// Runs the dependency.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="command">The command.</param>
        public override void RunDependency(string connectionString, string command)
        {
            RunDependency(connectionString, command, false);
        }

        /// <summary>
        /// Gets the database table prefix.
        /// </summary>
        /// <param name="tableSpace">The table space.</param>
        /// <returns></returns>
        public override string GetDbTablePrefix(string tableSpace)
        {
            if (tableSpace.Assigned())
            {
                return string.Format("{0}.", tableSpace);
            }
            return string.Empty;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources for this instance.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            // Base cleanup runs first, then the registration is removed from the database.
            Internal_Dispose();
        }

        #endregion Method(s)
    }
}
