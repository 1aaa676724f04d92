/*
 * Finds by reflection every concrete ITask class in the consoletasks namespaces of this assembly
 * and picks one by the exact class name given as the first argument. It creates that class with
 * its parameterless constructor, so its properties keep their defaults, and runs it with the
 * second argument or an empty string.
 */
using System.Reflection;

namespace consoletasks
{
    /// <summary>
    /// ConsoleTasks NAME [parameter]: runs the ITask class of that name with the parameter.
    /// </summary>
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            var tasks = Assembly.GetExecutingAssembly().GetTypes()
                .Where(c => typeof(ITask).IsAssignableFrom(c) && c.IsClass && !c.IsAbstract && c.Namespace!.StartsWith("consoletasks"))
                .ToDictionary(c => c.Name);
            // Exit codes are 2 for a missing or unknown name, 1 when the task throws and 0 on
            // success.
            if (args.Length == 0 || !tasks.TryGetValue(args[0], out var type))
            {
                Console.Error.WriteLine("usage: ConsoleTasks NAME [parameter]");
                Console.Error.WriteLine("tasks: " + string.Join(", ", tasks.Keys.Order()));
                return 2;
            }
            try
            {
                await ((ITask)Activator.CreateInstance(type)!).RunAsync(args.Length > 1 ? args[1] : "");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{args[0]} failed: {e.Message}");
                return 1;
            }
        }
    }
}
