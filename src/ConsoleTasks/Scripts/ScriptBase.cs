/*
 * Declares an abstract base whose subclasses each implement asynchronous Execute.
 */
using System.Resources;
using System.Threading.Tasks;

namespace ConsoleTasks.Scripts;

public abstract class ScriptBase
{
	public abstract Task Execute();
}
