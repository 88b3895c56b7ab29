using System;
using System.Threading.Tasks;

namespace Item.Ralvitia.ObjectService
{
    /// <summary>
    /// Runs synchronous calls on the thread pool for the Async variants of the API.
    /// </summary>
    public static class TaskConverter
    {
        public static Task ToTask(Action action)
        {
            return Task.Run(action);
        }

        public static Task<T> ToTaskAsync<T>(Func<T> function)
        {
            return Task.Run(function);
        }
    }
}
