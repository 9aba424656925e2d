using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZENMETRA.Common.Utils.Extensions
{
    /// <summary>
    /// Helpers for running and ending background tasks.
    /// </summary>
    public static class TaskLibExtensions
    {
        /// <summary>
        /// Runs the action once every period until the token is cancelled. The first run comes
        /// after one period.
        /// </summary>
        /// <param name="action">the work to repeat</param>
        /// <param name="period">time between two runs</param>
        /// <param name="cancellationToken">ends the repetition</param>
        /// <returns>the task that repeats the action; it ends as cancelled</returns>
        public static Task PeriodicTask(Action action, TimeSpan period, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(period, cancellationToken);
                    action();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Cancels the source and waits for the tasks. onDone is called when they end by
        /// cancellation or run to completion, onError with the exception when one of them fails.
        /// </summary>
        /// <param name="tasks">the tasks to end</param>
        /// <param name="cancellationSource">the source whose token the tasks observe</param>
        /// <param name="cancellationToken">the token the tasks observe</param>
        /// <param name="onDone">called when the tasks ended as expected</param>
        /// <param name="onError">called with the failure otherwise</param>
        public static void HandleTaskCancellation(this Task[] tasks, CancellationTokenSource cancellationSource, CancellationToken cancellationToken, Action onDone, Action<Exception> onError)
        {
            try
            {
                cancellationSource.Cancel();
                Task.WaitAll(tasks);
                onDone();
            }
            catch (AggregateException ex)
            {
                var failure = ex.Flatten().InnerExceptions
                    .FirstOrDefault(e => !(e is OperationCanceledException) || ((OperationCanceledException)e).CancellationToken != cancellationToken);

                if (failure.Assigned())
                    onError(failure);
                else
                    onDone();
            }
        }
    }
}
