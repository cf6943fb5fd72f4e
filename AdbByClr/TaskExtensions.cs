/*
 * Task helpers: continuations that run only after successful completion, timeouts that race a task
 * against a one-shot Timer through a TaskCompletionSource, and a parallel projection. In a
 * timeout, the timer callback and the task's continuation both complete the same source with
 * TrySet calls, so whichever comes first decides the outcome and the other is ignored.
 * VoidTypeStruct is the result type for the non-generic case.
 */
namespace AdbByClr
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public static partial class TaskExtensions
    {
        public static Task<TResult> ContinueWithOnCompletion<TResult>(this Task task, Func<Task, TResult> continuationFunction)
        {
            // If the antecedent faults or is canceled, the continuation is skipped and the
            // returned task ends canceled.
            return task.ContinueWith(continuationFunction, TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted);
        }

        public static Task ContinueWithOnCompletion(this Task task, Action<Task> continuationFunction)
        {
            return task.ContinueWith(continuationFunction, TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted);
        }

        public static Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            // No timer is needed when the task is already done or the timeout is infinite (-1), so
            // the task itself is returned.
            if (task.IsCompleted || (millisecondsTimeout == Timeout.Infinite))
            {
                return task;
            }

            var result = new TaskCompletionSource<VoidTypeStruct>();
            // Zero times out at once: the returned task faults with TimeoutException while the
            // original task keeps running.
            if (millisecondsTimeout == 0)
            {
                result.SetException(new TimeoutException());
                return result.Task;
            }

            var timer = new Timer(callbackTimerTimedOut, result, millisecondsTimeout, Timeout.Infinite);
            // Runs synchronously on completion; disposing the timer stops a later fire, and if it
            // already fired, CopyResult's TrySet calls change nothing.
            task.ContinueWith(t =>
            {
                timer.Dispose();
                TaskExtensions.CopyResult(t, result);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return result.Task;
        }

        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout)
        {
            if (task.IsCompleted || (millisecondsTimeout == Timeout.Infinite))
            {
                return task;
            }

            var result = new TaskCompletionSource<TResult>();
            if (millisecondsTimeout == 0)
            {
                result.SetException(new TimeoutException());
                return result.Task;
            }

            var timer = new Timer(callbackTimerTimedOut<TResult>, result, millisecondsTimeout, Timeout.Infinite);
            task.ContinueWith(t =>
            {
                timer.Dispose();
                TaskExtensions.CopyResult(t, result);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return result.Task;
        }

        internal static void CopyResult<TResult>(Task task, TaskCompletionSource<TResult> tcs)
        {
            switch (task.Status)
            {
                case TaskStatus.Faulted:
                    tcs.TrySetException(task.Exception);
                    break;
                case TaskStatus.Canceled:
                    tcs.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    // A non-generic task casts to null here, so default(TResult) becomes the
                    // result.
                    var t = task as Task<TResult>;
                    tcs.TrySetResult(t != null ? t.Result : default(TResult));
                    break;
                default:
                    // ignore non-completed state
                    break;
            }
        }

        private static void callbackTimerTimedOut(object state)
        {
            var result = (TaskCompletionSource<VoidTypeStruct>)state;
            result.TrySetException(new TimeoutException());
        }

        private static void callbackTimerTimedOut<TResult>(object state)
        {
            var result = (TaskCompletionSource<TResult>)state;
            result.TrySetException(new TimeoutException());
        }

        /// <summary>
        /// Starts the selector on every item at once, so a slow item doesn't hold back the others, and enumerates the results
        /// </summary>
        public static IEnumerable<TResult> AsEnumerableInParallel<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            // ToArray starts every selector call now, before any result is read, instead of one at
            // a time during enumeration.
            Task<TResult>[] tasks = source.Select(selector).ToArray();
            // Results follow source order; Result blocks on unfinished tasks and throws
            // AggregateException for a faulted one.
            return tasks.Select(task => task.Result);
        }
    }

    /// <summary>
    /// The result type of a TaskCompletionSource that has no result
    /// </summary>
    internal struct VoidTypeStruct
    {
    }
}
