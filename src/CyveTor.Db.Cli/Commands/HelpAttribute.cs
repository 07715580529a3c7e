/*
 * Holds the parameter usage strings passed to its constructor, as on the command classes here;
 * Inherited = false keeps it off derived classes.
 */
namespace CyveTor.Db.Cli.Commands
{
	[AttributeUsage(AttributeTargets.All, Inherited = false)]
	internal sealed class HelpAttribute : Attribute
	{
		public string[] Parameters { get; }

		public HelpAttribute(params string[] parameters)
		{
			Parameters = parameters;
		}
	}
}
