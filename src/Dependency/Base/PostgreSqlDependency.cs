using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;
using System.Timers;

namespace ZENMETRA.DAL.Dependency.Base
{
    /// <summary>
    /// Postgre Sql Dependency Class.
    /// </summary>
    internal class PostgreSqlDependency : DbDependencyBase
    {
        #region Variable(s)

        /// <summary>
        /// The listener thread
        /// </summary>
        private Thread _listenerThread;

        /// <summary>
        /// The table name
        /// </summary>
        private string tableName;

        /// <summary>
        /// The where criteria
        /// </summary>
        private string whereCriteria;

        /// <summary>
        /// The check connection timer
        /// </summary>

        private System.Timers.Timer _checkConnectionTimer = new System.Timers.Timer(15000);

        /// <summary>
        /// The listen database
        /// </summary>
        private bool _listenDb = true;

        #endregion Variable(s)

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSqlDependency"/> class.
        /// </summary>
        public PostgreSqlDependency()
        {
            // The timer has a 15000 ms interval but is only started in RunDependency, so the
            // connection probe runs every 15 seconds once listening has begun.
            _checkConnectionTimer.Elapsed += _checkConnectionTimer_Elapsed;
        }

        /// <summary>
        /// Handles the Elapsed event of the _checkConnectionTimer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        private void _checkConnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped during the probe so a slow open cannot overlap the next tick.
            // The Assigned checks are needed because Dispose sets the field to null.
            if (_checkConnectionTimer.Assigned())
            {
                _checkConnectionTimer.Stop();
            }

            try
            {
                using (var conn = new NpgsqlConnection(this._connectionString))
                {
                    // Opening and closing a fresh connection is the whole probe. A failure is
                    // logged and reported to subscribers instead of being thrown on the timer
                    // thread.
                    conn.Open();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex);
                // With null row ids the list stays empty, so subscribers receive Error with an
                // empty RowIds array through the change event, not the error event.
                NotifyChangeEvent(DependencyNotificationInfo.Error, null);
            }
            finally
            {
                if (_checkConnectionTimer.Assigned())
                {
                    _checkConnectionTimer.Start();
                }
            }
        }

        /// <summary>
        /// Handles the Notification event of the _notificationConnection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NpgsqlNotificationEventArgs"/> instance containing the event data.</param>
        private void _notificationConnection_Notification(object sender, NpgsqlNotificationEventArgs e)
        {
            // The trigger function sends "OP|", for example "UPDATE|", which splits into
            // ["UPDATE", ""]. A payload without '|' would make index 1 out of range.
            var notificationData = e.AdditionalInformation.Split('|');

            // An operation name not listed below stays Error rather than Invalid, so it still
            // reaches the change subscribers.
            var notificationInfo = DependencyNotificationInfo.Error;
            switch (notificationData[0].Trim())
            {
                case "DELETE":
                    notificationInfo = DependencyNotificationInfo.Delete;
                    break;

                case "UPDATE":
                    notificationInfo = DependencyNotificationInfo.Update;
                    break;

                case "INSERT":
                    notificationInfo = DependencyNotificationInfo.Insert;
                    break;
            }

            NotifyChangeEvent(notificationInfo, notificationData[1]);
        }

        /// <summary>
        /// Notifies the change event.
        /// </summary>
        /// <param name="notificationInfo">The notification kind.</param>
        /// <param name="rowIds">The row ids.</param>
        private void NotifyChangeEvent(DependencyNotificationInfo notificationInfo, string rowIds)
        {
            // Only Invalid goes to the error event. Error from the probe or from an unknown
            // operation takes the change path below.
            if (notificationInfo == DependencyNotificationInfo.Invalid)
            {
                FireOnErrorEvents(new NDependencyCommandArgs()
                {
                    RequestedCommand = this.Command,
                    ExecutionStatus = ExecutionResult.Error,
                    Message = "Invalid Command"
                });
                return;
            }

            var changedRowIds = new List<object>();

            if (rowIds.Assigned())
                changedRowIds.Add(rowIds);

            // The ids are filtered against whereCriteria. Without criteria or ids, the list comes
            // back unchanged.
            changedRowIds = GetChangedRowIds(changedRowIds);
            FireOnChangeEvents(notificationInfo, new DataChangedEventArgs(changedRowIds.ToArray()));
        }

        #endregion Constructor(s)

        #region Method(s)

        /// <summary>
        /// Starts the dependency.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public override void StartDependency(string connectionString)
        {
            CreateNotificationFunction(connectionString);
        }

        /// <summary>
        /// Runs the dependency.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="command">The command.</param>
        public override void RunDependency(string connectionString, string command)
        {
            this._connectionString = connectionString;
            this._command = command;
            // The table name must match TG_TABLE_NAME in the channel "nafdbdependency_<table>" and
            // the information_schema lookups, hence lower case.
            tableName = GetTableName(command).ToLowerInvariant();
            // The split is case-sensitive and needs the surrounding spaces. "SELECT * FROM orders
            // WHERE id > 5" gives whereCriteria "id > 5"; a lower-case "where" is not split.
            var commandParts = command.Split(new string[] { " WHERE " }, StringSplitOptions.None);
            if (commandParts.Count() > 1)
            {
                whereCriteria = commandParts[1];
            }

            // The triggers are created synchronously before the thread starts, so their failures
            // reach the caller.
            CreateTriggerFunction(connectionString, tableName.Trim());
            // The listener gets its own thread because ExecuteListener blocks in its wait loop
            // until _listenDb is cleared.
            _listenerThread = new Thread(new ThreadStart(RunDep));
            _listenerThread.Start();
            this._checkConnectionTimer.Start();
        }

        /// <summary>
        /// Runs the dep.
        /// </summary>
        private void RunDep()
        {
            try
            {
                ExecuteListener(PostgreNotificationStatus.listen);
            }
            catch (Exception)
            {
                // ExecuteListener has logged the failure, such as a dropped connection. It is
                // reported like a failed probe, since an exception on this thread would end the
                // process.
                NotifyChangeEvent(DependencyNotificationInfo.Error, null);
            }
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
        /// Dependencies the service check alive command.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns></returns>
        public override string DependencyServiceCheckAliveCommand(string serviceName)
        {
            int pid;
            // Only a numeric process id is placed in the query. Anything else becomes "null", and
            // "pid = null" matches no row, so the count is 0.
            if (string.IsNullOrEmpty(serviceName) || !int.TryParse(serviceName, out pid))
                serviceName = "null";

            return "select count(*)::integer from pg_stat_activity where pid = " + serviceName;
        }

        /// <summary>
        /// Executes the listener.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <exception cref="Exception"></exception>
        private void ExecuteListener(PostgreNotificationStatus status)
        {
            try
            {
                // Connection strings without "host=" are not treated as PostgreSQL, and the method
                // returns silently.
                if (this._connectionString.NotAssigned() || !this._connectionString.ToLowerInvariant().Contains("host="))
                {
                    return;
                }

                using (var conn = new NpgsqlConnection(this._connectionString))
                {
                    conn.Open();
                    // The handler is attached before LISTEN is issued. Npgsql raises notifications
                    // on this thread while Wait runs.
                    conn.Notification += _notificationConnection_Notification;
                    // The backend process id is kept as _id, which is the form
                    // DependencyServiceCheckAliveCommand looks up in pg_stat_activity.
                    this._id = conn.ProcessID.ToString();

                    // For example, listen on table "orders" gives "listen nafdbdependency_orders".
                    // The enum member names double as the SQL keywords.
                    var listenerCommand = string.Format("{0} nafdbdependency_{1}", status.ToString(), tableName);
                    using (var command = new NpgsqlCommand(listenerCommand, conn))
                        command.ExecuteNonQuery();

                    if (status == PostgreNotificationStatus.listen)
                    {
                        // The 1-second wait timeout makes the loop recheck _listenDb at least once
                        // a second.
                        while (_listenDb)
                        {
                            conn.Wait(TimeSpan.FromSeconds(1));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns></returns>
        private string GetTableName(string command)
        {
            if (command.NotAssigned())
            {
                return string.Empty;
            }

            // "SELECT id FROM orders WHERE x=1" splits into ["SELECT id", "orders", "x=1"], so
            // index 1 is the table. Without " FROM " this returns empty.
            var tableParts = command.Split(new string[] { " FROM ", " WHERE " }, StringSplitOptions.RemoveEmptyEntries);

            if (tableParts.Count() > 1)
            {
                return tableParts[1];
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the changed row ids.
        /// </summary>
        /// <param name="rowIds">The row ids.</param>
        /// <returns></returns>
        private List<object> GetChangedRowIds(List<object> rowIds)
        {
            // With nothing to filter, the input is returned as is, including null.
            if (rowIds.NotAssigned() || !rowIds.Any() || whereCriteria.NotAssigned())
            {
                return rowIds;
            }

            var retIds = new List<object>();

            try
            {
                using (var conn = new NpgsqlConnection(this._connectionString))
                {
                    conn.Open();
                    // This builds, for example, "select oid from orders where (x=1) and oid in
                    // ('5')". Single quotes inside an id are doubled, and every id must be a
                    // string for the cast.
                    var cmdText = string.Format("select oid from {0} where ({1}) and oid in ({2})",
                        tableName,
                        whereCriteria,
                        string.Join(",", rowIds.Select(r => string.Format("'{0}'", ((string)r).Replace("'", "''")))));

                    using (var command = new NpgsqlCommand(cmdText, conn))
                    {
                        using (var dr = command.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                retIds.Add(dr[0]);
                            }
                            dr.Close();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and an empty list is returned, so subscribers
                // still get a change event with no ids.
                NTrace.Instance().Error(ex);
            }

            return retIds;
        }

        /// <summary>
        /// Creates the notification function.
        /// </summary>
        /// <param name="connStr">The connection string.</param>
        private void CreateNotificationFunction(string connStr)
        {
            // Two shared functions go into the public schema. One sends "OP|" on
            // "nafdbdependency_<table>"; the other stamps rv before an update. CREATE OR REPLACE
            // lets this run on every start.
            var command = "CREATE OR REPLACE FUNCTION public.zenmetra_notify_dependency() " + Environment.NewLine
                + "RETURNS trigger AS $BODY$ DECLARE " + Environment.NewLine
                + "BEGIN	" + Environment.NewLine
                + "	PERFORM pg_notify('nafdbdependency_' || TG_TABLE_NAME,  TG_OP || '|'); " + Environment.NewLine
                + "	RETURN NULL;" + Environment.NewLine
                + "END; $BODY$ LANGUAGE plpgsql VOLATILE  COST 100;" + Environment.NewLine

                + "CREATE OR REPLACE FUNCTION public.zenmetra_update_rv() " + Environment.NewLine
                + "RETURNS trigger AS " + Environment.NewLine
                + "$BODY$ DECLARE BEGIN	  " + Environment.NewLine
                + "	NEW.rv = current_timestamp; 	" + Environment.NewLine
                + "	RETURN NEW; " + Environment.NewLine
                + "END; $BODY$ LANGUAGE plpgsql VOLATILE  COST 100;";

            ExecuteNonQuery(connStr, command);
        }

        /// <summary>
        /// Creates the trigger function.
        /// </summary>
        /// <param name="connStr">The connection string.</param>
        /// <param name="tableName">Name of the table.</param>
        private void CreateTriggerFunction(string connStr, string tableName)
        {
            tableName = tableName.Trim();
            // The trigger is only created when the table has none with this name. FOR EACH
            // STATEMENT sends one notification per statement, not per row, which is why the
            // payload carries no row ids.
            var command = "do $$ DECLARE rc int;  BEGIN rc := (select count(*) from information_schema.triggers where event_object_table = '" + tableName + "' and trigger_name = 'zenmetra_watched_table_trigger'); IF rc = 0 THEN                                  	CREATE TRIGGER zenmetra_watched_table_trigger " + Environment.NewLine
                + "     AFTER INSERT OR UPDATE OR DELETE " + Environment.NewLine
                + "	ON public." + tableName + " FOR EACH STATEMENT " + Environment.NewLine
                + "      EXECUTE PROCEDURE public.zenmetra_notify_dependency(); " + Environment.NewLine
                + "END IF; END; $$; ";

            ExecuteNonQuery(connStr, command);

            // The rv trigger is added only when the table has an rv column of type timestamp
            // without time zone and lacks this trigger.
            command = "do $$ DECLARE rc int; tc int;  BEGIN tc := (select count(*) from information_schema.triggers where event_object_table = '" + tableName + "' and trigger_name = 'zenmetra_update_rv_trigger'); rc := (select count(*) from information_schema.columns where table_name = '" + tableName + "' and column_name = 'rv' and data_type = 'timestamp without time zone'); IF rc = 1 and tc = 0 THEN 	CREATE TRIGGER zenmetra_update_rv_trigger " + Environment.NewLine
                + "     BEFORE UPDATE " + Environment.NewLine
                + "	ON public." + tableName + " FOR EACH ROW " + Environment.NewLine
                + "      EXECUTE PROCEDURE public.zenmetra_update_rv(); " + Environment.NewLine
                + "END IF; END; $$; ";

            ExecuteNonQuery(connStr, command);
        }

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="connStr">The connection string.</param>
        /// <param name="command">The command.</param>
        internal static void ExecuteNonQuery(string connStr, string command)
        {
            // Errors are logged and then rethrown, so StartDependency and RunDependency fail for
            // their caller.
            try
            {
                using (var conn = new NpgsqlConnection(connStr))
                {
                    conn.Open();
                    using (var comm = new NpgsqlCommand(command, conn))
                    {
                        comm.ExecuteNonQuery();
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources for this instance.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            // Clearing the flag lets the listener loop exit within about one wait period of one
            // second.
            this._listenDb = false;

            // The listener thread itself disposes this when it reports its own failure, and then
            // must not wait for itself.
            if (_listenerThread.Assigned() && _listenerThread != Thread.CurrentThread)
            {
                // This spins until the listener thread ends, so UNLISTEN is sent only after the
                // loop has stopped.
                do
                {
                } while (_listenerThread.IsAlive);
            }

            // With unlisten, ExecuteListener sends the command on a new connection and returns
            // without waiting. When the database cannot be reached, the failure is logged there and
            // ignored here, so the timer is still stopped and disposed.
            try
            {
                ExecuteListener(PostgreNotificationStatus.unlisten);
            }
            catch (Exception)
            {
            }

            // The Elapsed handler checks Assigned because the field becomes null here.
            this._checkConnectionTimer.Stop();
            this._checkConnectionTimer.Dispose();
            this._checkConnectionTimer = null;
        }

        #endregion Method(s)
    }
}
