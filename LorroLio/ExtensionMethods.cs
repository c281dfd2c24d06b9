using System;
using System.Threading.Tasks;
namespace LorroLio
{
    public static class ExtensionMethods
    {
        public static async Task<bool> WithTimeout(this Task<bool> task, int timeout)
        {
            // The delay task is not cancelled and the original task keeps running after a timeout;
            // awaiting it again rethrows its own exception.
            if (await Task.WhenAny(task, Task.Delay(timeout)) == task)
            {
                return await task;
            }
            throw new TimeoutException("Timed out while waiting for");

        }

        /// <summary>
        /// Throws TimeoutException when the task has not finished within the timeout.
        /// </summary>
        public static Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            return task.WaitAsync(timeout);
        }

        /// <summary>
        /// With useExtendedSpecifiers, "nn" in the format gives the ordinal suffix of the day ("st", "nd", "rd", "th")
        /// and "NN" the same in upper case, so "dnn MMMM" prints "21st March".
        /// </summary>
        public static string ToString(this DateTime date, string format, bool useExtendedSpecifiers)
        {
            if (useExtendedSpecifiers)
            {
                var suffix = (date.Day % 100 >= 11 && date.Day % 100 <= 13) ? "th"
                    : date.Day % 10 == 1 ? "st" : date.Day % 10 == 2 ? "nd" : date.Day % 10 == 3 ? "rd" : "th";
                format = format.Replace("nn", "'" + suffix + "'").Replace("NN", "'" + suffix.ToUpperInvariant() + "'");
            }
            return date.ToString(format);
        }
    }
}
