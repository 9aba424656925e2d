/*
 * Dependency that starts a periodic task calling RunTaskFromTimer when the settings give a
 * positive TimerInterval; by default that method raises an offline-changes event. RunDependency
 * reads _settings without a null check, so Settings must be assigned before it is called. Dispose
 * first clears the events. It then hands the task and its cancellation source to
 * HandleTaskCancellation, which logs success or the error, and disposes the source, all under the
 * lock used to start the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency.Base
{
    internal class TimerCheckDependency : DbDependencyBase
    {
        object _taskLock = new object();
        Task _checkDbTask;
        CancellationTokenSource _checkTaskCancellationSource;
        CancellationToken _checkTaskCancellationToken;

        public TimerCheckDependency()
            : base()
        {
            _id = Guid.NewGuid().ToString();
            _serviceName = "TimerCheckDependency";
        }

        public override void RunDependency(string connectionString, string command)
        {
            // This override stores only the command; it does not call the base, so
            // ConnectionString is not set here.
            _command = command;

            lock (_taskLock)
            {
                // Each run gets a new cancellation source, whose token is passed to the periodic
                // task below.
                _checkTaskCancellationSource = new CancellationTokenSource();
                _checkTaskCancellationToken = _checkTaskCancellationSource.Token;

                // An interval of zero or less starts no task, and Dispose then returns early.
                if (_settings.TimerInterval > 0)
                {
                    _checkDbTask = TaskLibExtensions.PeriodicTask(() => RunTaskFromTimer(), TimeSpan.FromMilliseconds(_settings.TimerInterval), _checkTaskCancellationToken);
                }
            }
        }

        protected virtual void RunTaskFromTimer()
        {
            FireOnChangeEvents(DependencyNotificationInfo.OfflineChanges, null);
        }

        public override void Dispose()
        {
            base.Dispose();

            if (_checkDbTask.NotAssigned())
            {
                return;
            }

            lock (_taskLock)
            {
                new Task[] { _checkDbTask }.HandleTaskCancellation(_checkTaskCancellationSource, _checkTaskCancellationToken,
                    () => NTrace.Instance().Info("Success", false),
                    (ex) => NTrace.Instance().Error(ex.GetExceptionMessageWithStackTrace(), ex, false));

                if (_checkTaskCancellationSource.Assigned())
                {
                    _checkTaskCancellationSource.Dispose();
                }
            }
        }
    }
}
