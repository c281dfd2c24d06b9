using System;
using System.Threading.Tasks;
namespace LorroLio
{
    public static class ExentsionMethods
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
    }
}
