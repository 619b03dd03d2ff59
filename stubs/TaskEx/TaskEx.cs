// Stand-in for Microsoft.Bcl.Async, written from the project's calls: TaskEx.Run forwards to Task.Run.
namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        /// <summary>Runs the action on the thread pool.</summary>
        public static Task Run(Action action) => Task.Run(action);

        /// <summary>Runs the function on the thread pool; the task's result is its return value.</summary>
        public static Task<TResult> Run<TResult>(Func<TResult> function) => Task.Run(function);
    }
}
