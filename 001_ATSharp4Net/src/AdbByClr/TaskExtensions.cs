namespace AdbByClr
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public static partial class TaskExtensions
    {
        /// <summary>
        /// Starts the selector on every item at once, so a slow item doesn't hold back the others, and enumerates the results
        /// </summary>
        public static IEnumerable<TResult> AsEnumerableInParallel<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            Task<TResult>[] tasks = source.Select(selector).ToArray();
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
