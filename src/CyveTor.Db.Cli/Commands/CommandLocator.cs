/*
 * Uses reflection to find every class in the running assembly, abstract ones included, that
 * implements ICommand, and returns them as an array.
 */
using System.Reflection;

namespace CyveTor.Db.Cli.Commands
{
    public static class CommandLocator
    {
        public static Type[] GetCommandTypes()
        {
	        return Assembly.GetExecutingAssembly().GetTypes()
		        .Where(t => t.IsClass && typeof(ICommand).IsAssignableFrom(t))
		        .ToArray();
        }
    }
}
