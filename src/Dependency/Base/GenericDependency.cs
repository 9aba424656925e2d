/*
 * Timer-based dependency that parses a SQL-like command into a table name and a criteria text. It
 * subscribes a callback with GenericDependencyHelper and passes the callback's notifications on as
 * this object's events. The periodic timer inherited from the base calls the helper's IsAlive
 * delegate with the callback, when one is set, instead of raising offline changes. Dispose
 * unsubscribes the callback before the base cancels the timer.
 */
using System;
using System.Linq;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.DAL.Dependency.Base
{
    internal class GenericDependency : TimerCheckDependency
    {
        GenericDbDependencyCallBack _callBack;

        public GenericDependency() : base()
        {
            _id = Guid.NewGuid().ToString();
            _serviceName = "GenericDependency";
        }

        public override void RunDependency(string connectionString, string command)
        {
            string criteria = null;
            string tableName = null;

            // The split is on the exact, case-sensitive " WHERE " and " FROM ": "SELECT * FROM T
            // WHERE A=1" gives table T and criteria A=1, while lowercase keywords leave both null.
            string[] whereParts = command.Split(new string[] { " WHERE " }, StringSplitOptions.RemoveEmptyEntries);
            if (whereParts.Count() > 1)
                criteria = whereParts[1];

            string[] fromParts = whereParts[0].Split(new string[] { " FROM " }, StringSplitOptions.RemoveEmptyEntries);
            if (fromParts.Count() > 1)
                tableName = fromParts[1].Trim();

            // The subscriber id reuses _id, which the constructor set to a new GUID string, so
            // Guid.Parse succeeds.
            _callBack = new GenericDbDependencyCallBack(Guid.Parse(_id), tableName, criteria, _settings);
            _callBack.OnChangeData += new ChangeDataEvent(_callBack_OnChangeData);

            GenericDependencyHelper.Subscribe(_callBack);

            base.RunDependency(connectionString, command);
        }

        void _callBack_OnChangeData(object sender, GenericNotificationEventArgs e)
        {
            if (e.Error.Assigned())
            {
                // An error is reported through both events: first the error event, then the change
                // event carrying the same exception.
                FireOnErrorEvents(new NDependencyCommandArgs() { Message = e.Error.Message, ExecutionStatus = ExecutionResult.Error });
            }

            FireOnChangeEvents(e.Info, new DataChangedEventArgs(e.ChangedItems) { Error = e.Error });
        }

        protected override void RunTaskFromTimer()
        {
            if (GenericDependencyHelper.IsAlive.Assigned())
            {
                GenericDependencyHelper.IsAlive(_callBack);
            }
        }

        public override void Dispose()
        {
            GenericDependencyHelper.Unsubscribe(_callBack);

            base.Dispose();
        }
    }
}
