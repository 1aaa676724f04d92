/*
 * Declares a runnable task: one asynchronous run that takes a single string parameter.
 */
using System.Threading.Tasks;

namespace consoletasks
{
    interface ITask
    {
        Task RunAsync(string parameter);
    }
}
