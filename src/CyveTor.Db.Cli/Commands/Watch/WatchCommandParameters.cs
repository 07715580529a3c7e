/*
 * Parses the watch command's optional timeline key and user id filters; an absent option leaves
 * its filter null.
 */
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.Watch
{
	public class WatchCommandParameters : BaseCommandParameters
	{
		private static readonly CommandLineParameter TimelineKeyParameter = new CommandLineParameter("-tk", true);
		private static readonly CommandLineParameter UserIdParameter = new CommandLineParameter("-uid", true);
		private static readonly CommandLineParameter[] Parameters = new[]
		{
			TimelineKeyParameter,
			UserIdParameter
		};

		public string? TimelineKey { get; }

		public int? UserId { get; }

		public WatchCommandParameters(string[] arguments)
			: base(arguments, Parameters)
		{
			TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);

			var userIdText = CommandParameters.GetValueOrDefault(UserIdParameter.Name);
			// Convert.ToInt32 throws for a non-numeric -uid, which stops the command before
			// polling starts.
			UserId = userIdText == null ? null : Convert.ToInt32(userIdText);
		}
	}
}
